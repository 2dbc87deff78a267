/*
 * Turns file and folder paths, such as those from a drop, into launcher entries. Each path is
 * normalized and matched against catalog targets and existing custom programs. An unmatched path
 * is registered as a new custom program, and every matched or new path is placed in a destination
 * folder. The last two helpers read dropped paths and choose a drop effect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;

namespace SpotStart;

internal static class FileImports
{
	internal const string DefaultFolderName="My shortcuts";
	internal static FileImportResult Add(LauncherSettings settings,IEnumerable<AppEntry> catalog,IEnumerable<string> paths,ProgramFolder? destination=null)
	{
		// Maps normalized target paths to app ids; TryAdd keeps the first key, so a catalog entry
		// wins over a custom program with the same path.
		var targets=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
		foreach(var a in catalog){var key=Normalize(a.Target);if(key is not null)targets.TryAdd(key,a.Id);}
		foreach(CustomProgram p in settings.CustomPrograms){var key=Normalize(p.Path);if(key is not null)targets.TryAdd(key,p.Path);}
		var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		var ids=new List<string>();
		var added=0;
		var ignored=0;
		// A destination missing from settings falls back to the top-level default folder on the
		// first valid path, so all-invalid input returns a null folder.
		ProgramFolder? folder=destination is null?null:settings.Folders.FirstOrDefault(f=>f.Id==destination.Id);
		foreach(var raw in paths)
		{
			if(Normalize(raw) is not {} path || (!File.Exists(path) && !Directory.Exists(path))){ignored++;continue;}
			if(!seen.Add(path))continue;
			folder??=settings.Folders.FirstOrDefault(f=>f.ParentId is null && f.Name.Equals(DefaultFolderName,StringComparison.OrdinalIgnoreCase));
			if(folder is null){folder=new(){Name=DefaultFolderName};settings.Folders.Add(folder);}
			// Unmatched paths become a custom program whose id is the path itself, the same keying
			// used for existing custom programs above.
			if(!targets.TryGetValue(path,out var id)){id=path;settings.CustomPrograms.Add(new(DisplayName(path),path));targets.Add(path,id);}
			// Only ids new to the folder count as added, while ids also lists ones already
			// present.
			if(folder.AppIds.Add(id))added++;
			ids.Add(id);
		}
		return new(folder,ids,added,ignored);
	}
	// Keeps equivalent spellings from becoming separate custom shortcuts.
	static string? Normalize(string? path)
	{
		// Relative paths yield null instead of resolving against the current directory, and
		// trimming the trailing separator makes C:\Tools\ match C:\Tools.
		try{return string.IsNullOrWhiteSpace(path)||!Path.IsPathFullyQualified(path)?null:Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));}
		catch(Exception ex) when (ex is ArgumentException or IOException or NotSupportedException){return null;}
	}
	static string DisplayName(string path)
	{
		var name=Path.GetFileName(path);
		if(!Directory.Exists(path) && Path.GetExtension(path).ToLowerInvariant() is ".exe" or ".lnk" or ".url" or ".appref-ms")name=Path.GetFileNameWithoutExtension(path);
		return string.IsNullOrWhiteSpace(name)?path:name;
	}
	internal static string[] DroppedPaths(IDataObject data){try{return data.GetDataPresent(DataFormats.FileDrop)?data.GetData(DataFormats.FileDrop) as string[]??[] :[];}catch(Exception ex) when (ex is COMException or IOException){return[];}}
	internal static DragDropEffects Effect(IDataObject data,DragDropEffects allowed)=>data.GetDataPresent(DataFormats.FileDrop)?(allowed&DragDropEffects.Link)!=0?DragDropEffects.Link:(allowed&DragDropEffects.Copy)!=0?DragDropEffects.Copy:DragDropEffects.None:DragDropEffects.None;
}
