/*
 * Extracts an archive asynchronously into an IExtractedArchive, whose Files list the caller reads.
 * The result is IDisposable, so wrap it in a using statement.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Unbroken.ValtaLor.Plugins.Services.Archives;

public interface IExtractedArchive : System.IDisposable
{
    IReadOnlyList<string> Files { get; }
}

public interface IArchiveExtractionManager
{
    Task<IExtractedArchive> ExtractArchiveAsync(string archivePath, CancellationToken cancellationToken);
}
