/*
 * Moves a folder within one flat list that holds both parent links and sibling order. TryMove
 * first calls Validate, which returns a user-facing message or null. It then removes the folder,
 * re-parents it and reinserts it before the target sibling or at the end of the list.
 */
using System.Collections.Generic;
using System.Linq;

namespace SpotStart;

// ParentId is the folder to move into; BeforeId is the sibling to insert
// before. A null BeforeId means the end of that folder level.
internal sealed record FolderDestination(string? ParentId,string? BeforeId=null);

static class FolderMoves
{
	internal static string? Validate(IReadOnlyList<ProgramFolder> folders,string? id,FolderDestination destination)
	{
		var folder=folders.FirstOrDefault(f=>f.Id==id);
		if(folder is null)return "That folder is no longer available.";
		if(!ProgramFolders.CanMove(folders,id,destination.ParentId))return "A folder cannot move into itself or its subfolders.";
		// Names are compared trimmed and case-insensitively, skipping the moving folder itself, so
		// it never clashes with its own name.
		if(ProgramFolders.Children(folders,destination.ParentId).Any(f=>f.Id!=id && f.Name.Trim().Equals(folder.Name.Trim(),System.StringComparison.OrdinalIgnoreCase)))return "A folder with that name already exists there.";
		if(destination.BeforeId is not null && !folders.Any(f=>f.Id==destination.BeforeId && f.ParentId==destination.ParentId))return "That drop location is no longer available.";
		return null;
	}

	internal static bool TryMove(List<ProgramFolder> folders,string? id,FolderDestination destination,out string? error)
	{
		error=Validate(folders,id,destination);
		if(error is not null)return false;
		var folder=folders.First(f=>f.Id==id);
		// Dropping a folder before itself leaves the list untouched.
		if(destination.BeforeId==id)return true;
		folders.Remove(folder);
		folder.ParentId=destination.ParentId;
		// The index is looked up after removal, so positions have already shifted.
		var before=destination.BeforeId is null?folders.Count:folders.FindIndex(f=>f.Id==destination.BeforeId);
		folders.Insert(before,folder);
		return true;
	}
}
