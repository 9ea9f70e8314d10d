/*
 * Builds a small zip with awkward entries, browses it as if it were a folder through
 * AbstractFiles, then extracts one entry with ArchiveFiles. The zip is reached as a file object
 * under a folder object whose Name is the full temporary path. Each listing level is read by
 * calling Find until it returns null.
 */
using System.IO.Compression;
using System.Text;
using MelsaRa.Shared.FileSystem;

namespace MelsaRa.Tests.FileSystem;

public sealed class ArchiveBrowsingTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("zipbrowse").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private AbstractFile CreateZip()
    {
        string zipPath = Path.Combine(_folder, "t.zip");
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            void Add(string name, string text)
            {
                // Uses UTF-8 without a byte order mark, so "first" is exactly 5 bytes, which the
                // Size check below relies on.
                using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
                writer.Write(text);
            }
            Add("docs/a.txt", "first");
            // This is the same path as docs/a.txt once separators and case are folded. Only one of
            // the two may be listed, and the extracted text "first" shows which one is kept.
            Add("docs\\A.TXT", "duplicate, ignored");
            Add("b.txt", "bee");
            // Points above the archive root and must not appear anywhere in the listing.
            Add("../evil.txt", "outside the archive");
            // An explicit directory entry with no files below it, which is listed as the sub
            // folder.
            zip.CreateEntry("docs/sub/");
        }

        var folder = new AbstractFile(AbstractObjectType.Folder, null) { Name = _folder };
        return new AbstractFile(AbstractObjectType.File, folder) { Name = "t.zip" };
    }

    private static List<AbstractFile> List(AbstractObject parent)
    {
        using var files = new AbstractFiles(parent, false, false);
        var result = new List<AbstractFile>();
        for (AbstractFile? f = files.Find(); f != null; f = files.Find())
            result.Add(f);
        // Sorting lets the tests index the results: b.txt comes before docs, and a.txt before sub.
        return result.OrderBy(f => f.Name).ToList();
    }

    [Fact]
    public void BrowsesFoldersOfZip_AndExtractsAFile()
    {
        AbstractFile zip = CreateZip();

        List<AbstractFile> root = List(zip);
        Assert.Equal(new[] { "b.txt", "docs" }, root.Select(f => f.Name));
        Assert.All(root, f => Assert.True(f.IsArchive));
        // An archive folder reports as both folder and directory.
        AbstractFile docs = root[1];
        Assert.True(docs.IsFolder && docs.IsDirectory);

        List<AbstractFile> inDocs = List(docs);
        Assert.Equal(new[] { "a.txt", "sub" }, inDocs.Select(f => f.Name));
        Assert.Equal(5, inDocs[0].Size);
        Assert.True(inDocs[1].IsDirectory);

        string target = Path.Combine(_folder, "out.txt");
        ArchiveFiles.ExtractFile(inDocs[0], target);
        Assert.Equal("first", File.ReadAllText(target));

        // An archive-typed object whose entry does not exist must make extraction throw
        // FileNotFoundException.
        var missing = new AbstractFile(AbstractObjectType.File, docs) { Name = "missing.txt", AbstractType = AbstractType.Archive };
        Assert.Throws<FileNotFoundException>(() => ArchiveFiles.ExtractFile(missing, Path.Combine(_folder, "x")));
    }

    [Fact]
    public void NotAnArchive_OrBrokenArchive_ListsNothing()
    {
        File.WriteAllText(Path.Combine(_folder, "broken.zip"), "no zip");
        var folder = new AbstractFile(AbstractObjectType.Folder, null) { Name = _folder };

        // A file that is not a zip lists as empty instead of throwing. A folder named like a zip,
        // and a zip marked Remote, are not archive anchors.
        Assert.Empty(List(new AbstractFile(AbstractObjectType.File, folder) { Name = "broken.zip" }));
        Assert.False(ArchiveFiles.IsArchiveAnchor(new AbstractFile(AbstractObjectType.Folder, folder) { Name = "dir.zip" }));
        Assert.False(ArchiveFiles.IsArchiveAnchor(new AbstractFile(AbstractObjectType.File, folder) { Name = "a.zip", AbstractType = AbstractType.Remote }));
    }
}
