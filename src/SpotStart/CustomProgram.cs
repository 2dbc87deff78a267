namespace SpotStart;

// A program the user added by hand: a name and the file to run.
public sealed record CustomProgram( string Name, string Path );
