namespace SpotStart;

internal sealed record FileImportResult(ProgramFolder Folder, IReadOnlyList<string> Ids, int Added, int Skipped);
