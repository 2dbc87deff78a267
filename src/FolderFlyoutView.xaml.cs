/*
 * Code-behind for the folder flyout, plus selectors that let one list show subfolders and programs
 * together: a FolderRow item gets the folder template and style, and any other item gets the
 * application ones.
 */
using System.Windows;
using System.Windows.Controls;

namespace SpotStart;

public partial class FolderFlyoutView:UserControl
{public FolderFlyoutView(){InitializeComponent();}}

// A subfolder's row in a folder flyout.
sealed record FolderRow(ProgramFolder Folder);

sealed class FolderContentTemplateSelector:DataTemplateSelector
{
	readonly DataTemplate folder;
	readonly DataTemplate application;
	public FolderContentTemplateSelector(DataTemplate folder,DataTemplate app){this.folder=folder;application=app;}
	/// <summary>
	/// Any item that is not a FolderRow, null included, is treated as an application.
	/// </summary>
	public override DataTemplate SelectTemplate(object? item,DependencyObject container)=>item is FolderRow?folder:application;
}

sealed class FolderContentStyleSelector:StyleSelector
{
	readonly Style folder;
	readonly Style application;
	public FolderContentStyleSelector(Style folder,Style app){this.folder=folder;application=app;}
	public override Style SelectStyle(object? item,DependencyObject container)=>item is FolderRow?folder:application;
}
