/*
 * Pairs a source path and target file with one sheet's content bytes.
 */
namespace RenneRex.Core;

public sealed record NcLabelReplacement(string SourcePath, PublicationFile Target, int SheetNumber, byte[] Content);
