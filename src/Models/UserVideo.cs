/*
 * Immutable positional record for one added video, with value equality and a nullable thumbnail
 * path.
 */
namespace DORDEDOR.Models;

public record UserVideo(
    string Id,
    string FileName,
    string FilePath,
    string? ThumbnailPath,
    DateTime DateAdded);
