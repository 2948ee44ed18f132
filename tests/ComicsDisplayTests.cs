/*
 * Tests the comic reader's page listing, page reading, clamped page movement, bookmark persistence
 * and MoveDir ordering. Books are built from throwaway zip archives or from a fixture file. Pages
 * are read back by copying them into a memory stream and decoding the bytes as text, which matches
 * what the zip helper wrote. The private move function is reached by reflection and updates an F#
 * ref cell in place.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.FSharp.Core;
using SharpCompress.Common;
using Xunit;
using ComicBook = ComicsDisplay.Program.ComicBook;
using MoveDir = ComicsDisplay.Program.MoveDir;

namespace ComicsDisplay.Tests {
    public class ComicsDisplayTests {
        /// <summary>
        /// Each call makes a new directory with a GUID name, so files with the same name in
        /// different tests never collide.
        /// </summary>
        static string TempFile(string name) {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }

        /// <summary>
        /// Each entry holds "bytes of " plus its own name, so ReadPage shows which entry a page
        /// index maps to.
        /// </summary>
        static string MakeCbz(params string[] names) {
            var path = TempFile("book.cbz");
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create)) {
                foreach (var name in names) {
                    using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) {
                        writer.Write("bytes of " + name);
                    }
                }
            }
            return path;
        }

        /// <summary>
        /// ASCII decoding is enough because every test entry holds plain ASCII text.
        /// </summary>
        static string ReadPage(ComicBook book, int idx) {
            var buffer = new MemoryStream();
            book.read(buffer, idx);
            return Encoding.ASCII.GetString(buffer.ToArray());
        }

        [Fact]
        public void CbzGivesImagePagesInOrdinalOrder() {
            // notes.txt is dropped as a non-image. The other names sort by ordinal comparison, so
            // "10.JPEG" comes before "2.jpg" at index 1, and the upper-case extension still counts
            // as an image.
            var book = new ComicBook(MakeCbz("2.jpg", "notes.txt", "10.JPEG", "1.png"));

            Assert.Equal(new[] { "1.png", "10.JPEG", "2.jpg" }, book.PageNames());
            Assert.Equal(3, book.Count);
            Assert.Equal("bytes of 10.JPEG", ReadPage(book, 1));
        }

        [Fact]
        public void CbrGivesImagePagesAndOtherFilesFailInTheRarReader() {
            // The relative path expects pages.cbr in the test run's working directory.
            var book = new ComicBook("pages.cbr");

            Assert.Equal(new[] { "01.png", "02.png" }, book.PageNames());
            Assert.Equal("first page", ReadPage(book, 0));
            Assert.Equal("second page", ReadPage(book, 1));

            var other = TempFile("book.cbr");
            File.WriteAllText(other, "neither zip nor rar");
            // A .cbr file that is not an archive fails with SharpCompress's
            // InvalidFormatException.
            Assert.Throws<InvalidFormatException>(() => new ComicBook(other));
        }

        [Fact]
        public void MoveStaysWithinTheBook() {
            var moveBook = typeof(Program).GetMethod("moveBook", BindingFlags.NonPublic | BindingFlags.Static);
            var book = new ComicBook(MakeCbz("1.png", "2.png", "3.png"));
            var current = new FSharpRef<int>(0);

            // The third argument acts as a target index clamped to the book, not a step from the
            // current page: 5 becomes the last index 2, and -1 becomes 0.
            moveBook.Invoke(null, new object[] { book, current, 5 });
            Assert.Equal(2, current.contents);
            moveBook.Invoke(null, new object[] { book, current, -1 });
            Assert.Equal(0, current.contents);
        }

        [Fact]
        public void BookmarksSavedAreLoadedBack() {
            var data = TempFile("bookmarks.xml");
            // An empty Bookmarks saves and loads back as an empty map.
            new Bookmarks().Save(data);
            Assert.Empty(Bookmarks.Load(data).comics);

            var bookmarks = new Bookmarks();
            bookmarks.comics["a.cbz"] = 3;
            bookmarks.comics["b.cbr"] = 7;
            bookmarks.Save(data);

            var loaded = Bookmarks.Load(data);
            Assert.Equal(2, loaded.comics.Count);
            Assert.Equal(3, loaded.comics["a.cbz"]);
            Assert.Equal(7, loaded.comics["b.cbr"]);
        }

        [Fact]
        public void BookmarkEntriesWithADuplicateNameThrow() {
            var entry = new BookmarkEntry { Name = "a.cbz", Value = 1 };
            // Two entries with the same name in one assignment make the setter throw.
            Assert.Throws<ArgumentException>(() => new Bookmarks().Entries = new[] { entry, entry });
        }

        [Fact]
        public void MoveDirComparesAbsBeforeRelAndByItem() {
            Assert.Equal(MoveDir.NewAbs(2), MoveDir.NewAbs(2));
            Assert.NotEqual(MoveDir.NewAbs(2), MoveDir.NewRel(2));
            // Any Abs sorts before any Rel whatever numbers they carry (9 against -9), and within
            // one case the int decides.
            Assert.True(MoveDir.NewAbs(9).CompareTo(MoveDir.NewRel(-9)) < 0);
            Assert.True(MoveDir.NewRel(1).CompareTo(MoveDir.NewRel(2)) < 0);
            Assert.True(MoveDir.NewRel(2).CompareTo(MoveDir.NewRel(1)) > 0);
            Assert.Equal(0, MoveDir.NewAbs(4).CompareTo(MoveDir.NewAbs(4)));
        }
    }
}
