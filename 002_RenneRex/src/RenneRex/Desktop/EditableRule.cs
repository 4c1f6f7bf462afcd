/*
 * Mutable holder for a name, three integers and a source path; both strings start empty.
 */
namespace RenneRex.Desktop;

public sealed class EditableRule { public string Name{get;set;}=string.Empty; public int Number{get;set;} public int Offset{get;set;} public int Rank{get;set;} public string SourcePath {get;set;}=string.Empty;}
