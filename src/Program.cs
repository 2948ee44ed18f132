/*
 * A WPF comic reader that opens a zip or rar archive named by the first argument and collects its
 * JPG and PNG entries in ordinal name order. It decodes pages on demand into bitmaps held only
 * through weak references, so a page may be decoded again later. A window shows a row of nine
 * images centred on the current page, with the neighbours shrunk and faded. Keys move the page,
 * the mouse wheel zooms the centre image and dragging shifts the row vertically. The current page
 * for each archive path is restored from a bookmarks file under local application data when the
 * window loads and saved there when it closes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.FSharp.Core;
using SharpCompress.Archives;
using SharpCompress.Archives.Rar;
using SharpCompress.Archives.Zip;

namespace ComicsDisplay {
    public static partial class Program {
        /// <summary>
        /// The test is case-insensitive because the extension is upper-cased first, so ".jpg" and
        /// ".Png" both match; any other extension, including none, is rejected.
        /// </summary>
        public static bool isImage(string fn) {
            var fi = new FileInfo(fn);
            var ext = fi.Extension.ToUpper();
            if (ext == ".JPG") return true;
            if (ext == ".JPEG") return true;
            if (ext == ".PNG") return true;
            return false;
        }

        [Serializable]
        public partial class ComicBook {
            /// <summary>
            /// Image entries sorted by key with ordinal comparison, so "p10.jpg" comes before
            /// "p2.jpg" unless the names are zero-padded.
            /// </summary>
            internal IArchiveEntry[] items;

            // caches aren't thread safe.
            internal int count;
            /// <summary>
            /// One weak reference per page, all starting empty; getPage fills a slot on first use,
            /// and the collector may clear it again once no control holds the bitmap.
            /// </summary>
            internal WeakReference[] cache;

            public ComicBook(string fn) {
                IArchive af;
                // Any file not recognised as a zip is handed to the RAR reader.
                if (ZipArchive.IsZipFile(fn, null)) {
                    af = ZipArchive.Open(fn, null);
                } else {
                    af = RarArchive.Open(fn);
                }
                items = af.Entries.Where(v => isImage(v.Key)).OrderBy(v => v.Key, StringComparer.Ordinal).ToArray();
                count = items.Length;

                cache = new WeakReference[count];
                for (int idx = 0; idx < count; ++idx) {
                    cache[idx] = new WeakReference(null);
                }
            }

            public IEnumerable<string> PageNames() {
                foreach (var i in items) {
                    yield return i.Key;
                }
            }

            public int Count {
                get { return count; }
            }

            // Write the uncompressed bytes of the nth page into the buffer.
            internal void read(Stream buffer, int idx) {
                items[idx].WriteTo(buffer);
            }

            // Get the nth picture in the book.
            public BitmapImage Item(int item) {
                return getPage(item);
            }

            /// <summary>
            /// A cache miss decompresses the entry into a fresh MemoryStream and builds a
            /// BitmapImage from it; an index outside 0..Count-1 throws, so callers must clamp
            /// first, as move does.
            /// </summary>
            internal BitmapImage getPage(int idx) {
                var bi = cache[idx].Target as BitmapImage;
                if (bi == null) {
                    var buffer = new MemoryStream();
                    pageReader(this, buffer).Invoke(idx);
                    // WriteTo leaves the stream positioned at its end, so it must be rewound
                    // before the bitmap reads it.
                    buffer.Seek(0L, SeekOrigin.Begin);

                    bi = new BitmapImage();
                    bi.BeginInit();
                    bi.StreamSource = buffer;
                    bi.EndInit();

                    cache[idx].Target = bi;
                }
                // The bitmap is held by the local, so the caller receives a live image even if the
                // weak reference is cleared meanwhile.
                return bi;
            }
        }

        // Move position in directory.
        [Serializable]
        public abstract class MoveDir : IEquatable<MoveDir>, IStructuralEquatable, IComparable<MoveDir>, IComparable, IStructuralComparable {
            internal MoveDir() { }

            public static MoveDir NewRel(int item) { return new MoveDir.Rel(item); }

            /// <summary>
            /// Abs means jump to a page index and Rel means move by an offset from the current
            /// page.
            /// </summary>
            public bool IsRel { get { return this is MoveDir.Rel; } }

            public static MoveDir NewAbs(int item) { return new MoveDir.Abs(item); }

            public bool IsAbs { get { return this is MoveDir.Abs; } }

            /// <summary>
            /// Rel reports 1 and Abs reports 0, so CompareTo orders every Abs value before every
            /// Rel value and then by item.
            /// </summary>
            public int Tag {
                get { return this is MoveDir.Rel ? 1 : 0; }
            }

            private static int ItemOf(MoveDir d) {
                var abs = d as MoveDir.Abs;
                // Anything that is not Abs is cast to Rel, which assumes these two are the only
                // subclasses.
                return abs != null ? abs.item : ((MoveDir.Rel)d).item;
            }

            public int CompareTo(MoveDir obj) {
                if (obj == null) {
                    return 1;
                }
                int tagDiff = Tag - obj.Tag;
                if (tagDiff != 0) {
                    return tagDiff;
                }
                int mine = ItemOf(this);
                int theirs = ItemOf(obj);
                if (mine < theirs) {
                    return -1;
                }
                return mine > theirs ? 1 : 0;
            }

            public int CompareTo(object obj) {
                // A non-null argument of another type throws InvalidCastException, while null
                // reaches the typed overload and yields 1.
                return this.CompareTo((MoveDir) obj);
            }

            public int CompareTo(object obj, IComparer comp) {
                return this.CompareTo((MoveDir) obj);
            }

            public int GetHashCode(IEqualityComparer comp) {
                int combinedHash = Tag;
                // Worked example: Rel with item 3 gives tag 1, (1<<6)+(1>>2) = 64, so the hash is
                // -1640531527 + 67 = -1640531460.
                combinedHash = -1640531527 + (ItemOf(this) + ((combinedHash << 6) + (combinedHash >> 2)));
                return combinedHash;
            }

            public sealed override int GetHashCode() {
                return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            public bool Equals(object obj, IEqualityComparer comp) {
                return this.Equals(obj as MoveDir);
            }

            public bool Equals(MoveDir obj) {
                if (obj == null) {
                    return false;
                }
                // Two values are equal only when both the kind and the item match, so Abs(2) and
                // Rel(2) differ.
                return Tag == obj.Tag && ItemOf(this) == ItemOf(obj);
            }

            public sealed override bool Equals(object obj) {
                MoveDir other = obj as MoveDir;
                if (other != null) {
                    return this.Equals(other);
                }
                return false;
            }

            [Serializable]
            public class Abs : MoveDir {
                internal readonly int item;

                internal Abs(int item) {
                    this.item = item;
                }

                public int Item {
                    get { return this.item; }
                }
            }

            [Serializable]
            public class Rel : MoveDir {
                internal readonly int item;

                internal Rel(int item) {
                    this.item = item;
                }

                public int Item {
                    get { return this.item; }
                }
            }
        }

        // Function that reads a page of the book into the buffer.
        static FSharpFunc<int, Unit> pageReader(ComicBook book, Stream buffer) {
            // The result is null because that is the value F# uses for unit.
            return FSharpFunc<int, Unit>.FromConverter(idx => {
                book.read(buffer, idx);
                return null;
            });
        }

        // Creates the nth image in the stack of images that go on the screen.
        static Image createImage(int idx) {
            // Slot 4 is the centre at full size; slots 3 and 5 get 1/2, and slots 0 and 8 get 1/5.
            var scY = 1.0 / (Math.Abs(idx-4) + 1);
            var img = new Image {
                LayoutTransform = new ScaleTransform(scY, scY)
            };
            if (scY != 1.0) {
                // Opacity is the scale minus 0.1, so slot 3 gets 0.4 and slot 0 gets 0.1, while
                // the centre keeps full opacity.
                img.Opacity = scY - 0.1;
            }

            // Stretch image to fill height of overall StackPanel.
            var heightbind = new Binding("ActualHeight");
            // The height follows the ActualHeight of the element named "this", so every slot
            // starts that tall before its scale transform shrinks it.
            heightbind.ElementName = "this";
            img.SetBinding(FrameworkElement.HeightProperty, heightbind);
            img.Margin = new Thickness(10.0, 0, 10.0, 0);
            return img;
        }

        static void moveBook(ComicBook book, FSharpRef<int> current, int v) {
            // Clamps to 0..count-1; with 10 pages, 12 becomes 9 and -1 becomes 0, and an empty
            // book gives 0.
            current.contents = Math.Max(0, Math.Min(book.count-1, v));
        }

        static void move(ComicBook book, FSharpRef<int> current, Window w, Image[] imgs, Rectangle progress, MoveDir d) {
            if (d.IsRel) {
                moveBook(book, current, current.contents + ((MoveDir.Rel)d).Item);
            } else {
                moveBook(book, current, ((MoveDir.Abs)d).Item);
            }

            for (int idx = 0; idx < imgs.Length; ++idx) {
                var v = imgs[idx];
                // Slot idx shows page current+idx-4; at page 0 slots 0 to 3 are blanked and slot 4
                // shows page 0.
                var n = current.contents + idx - 4;
                if (n < 0 || n >= book.count)
                    v.Source = null;
                else
                    v.Source = book.getPage(n);
            }
            // For page 5 of 10 in an 800-wide window the bar is 400 wide; the last page gives
            // (count-1)/count of the width, not the full width.
            progress.Width = (double)current.contents / book.count * w.ActualWidth;
        }

        [STAThread]
        static int Main(string[] args) {
            return main(args);
        }

        [STAThread]
        public static int main(string[] args)
        {
            string datadir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string data = datadir + "\\ComicsDisplay\\bookmarks.xml";

            Bookmarks bookmarks;
            // On first run the folder and an empty bookmarks file are created, so the later Load
            // and Save calls have a file to work with.
            if (!File.Exists(data)) {
                var dataFileInfo = new FileInfo(data); 
                if (!Directory.Exists(dataFileInfo.DirectoryName)) {
                    Directory.CreateDirectory(dataFileInfo.DirectoryName);
                }
                bookmarks = new Bookmarks();
                bookmarks.Save(data);
            } else {
                bookmarks = Bookmarks.Load(data);
            }

            // Load data for book.
            var book = new ComicBook(args[0]);
            // The page index is kept in a shared reference cell because the Loaded, Closed and
            // KeyDown handlers all read or change it after main has returned control to Run.
            var current = new FSharpRef<int>(0);

            // Load window
            var w = (Window)Application.LoadComponent(new Uri("/ComicsDisplay;component/MainWindow.xaml", UriKind.Relative));

            // Get panel where we stack images for display.
            var display = (StackPanel)w.FindName("Display");
            
            // Create initial images for display.
            var imgs = new Image[9];
            for (int idx = 0; idx < 9; ++idx) {
                imgs[idx] = createImage(idx);
            }
            foreach (var x in imgs) {
                display.Children.Add(x);
            }

            // Zoom on images.
            var img = imgs[4];
            // The wheel changes this scale by 2% per event, never below 1.0; from 1.0 a downward
            // turn gives 0.98, which is clamped back to 1.0.
            var scale = (ScaleTransform)img.LayoutTransform;
            img.Stretch = Stretch.UniformToFill;
            img.StretchDirection = StretchDirection.DownOnly;
            display.MouseWheel += (sender, evt) => {
                var scP = scale.ScaleX * (1.0 + Math.Sign(evt.Delta) * 0.02);
                var sc = Math.Max(1.0, scP);
                scale.ScaleX = sc;
                scale.ScaleY = sc;
            };

            var progress = (Rectangle)w.FindName("Progress");
            // After each layout pass the centre image's left and right edges are mapped into
            // window coordinates, and the row is shifted horizontally to centre it. Example:
            // window 1000, image width 600 at left 100 shifts X by (1000-600)/2-100 = 100. The
            // row's RenderTransform must be a TranslateTransform, or the cast throws.
            img.LayoutUpdated += (sender, evt) => {
                var xf = img.TransformToAncestor(w);
                var p1 = xf.Transform(new Point(0, 0));
                var p2 = xf.Transform(new Point(img.ActualWidth, 0));
                var tf = (TranslateTransform)display.RenderTransform;
                tf.X = tf.X + ((w.ActualWidth - (p2.X - p1.X))/2 - p1.X);
            };

            w.Loaded += (sender, evt) => {
                w.Topmost = true;

                if (bookmarks.pages.ContainsKey(args[0])) {
                    current.contents = bookmarks.pages[args[0]];
                }

                // Moving by Abs clamps a stored bookmark that lies past the end of a shorter book.
                move(book, current, w, imgs, progress, MoveDir.NewAbs(current.contents));
            };

            w.Closed += (sender, evt) => {
                // The bookmark key is the argument string exactly as given, so different spellings
                // of the same path are stored separately.
                bookmarks.pages[args[0]] = current.contents;
                bookmarks.Save(data);
            };
            
            // Mouse dragging to move effectively.

            FSharpRef<Point> dragstart = new FSharpRef<Point>(new Point());
            FSharpRef<double> yoff = new FSharpRef<double>(0);
            // The press point and current vertical offset are recorded so MouseMove can compute
            // the drag relative to them.
            w.MouseDown += (sender, evt) => {
                dragstart.contents = evt.MouseDevice.GetPosition(w);
                yoff.contents = ((TranslateTransform)display.RenderTransform).Y;
            };

            w.MouseMove += (sender, evt) => {
                switch (evt.LeftButton) {
                case MouseButtonState.Pressed:
                    var tf = (TranslateTransform)display.RenderTransform;
                    var p1 = evt.MouseDevice.GetPosition(w);
                    // Only Y follows the drag; X stays under the control of the LayoutUpdated
                    // centring handler.
                    tf.Y = yoff.contents + p1.Y - dragstart.contents.Y;
                    break;
                case MouseButtonState.Released:
                    break;
                }
            };

            // Keyboard motion.
            w.KeyDown += (sender, evt) => {
                // Back, Left and BrowserBack step back one page; Space, Right and BrowserForward
                // step forward; End and Home jump to the ends; Escape closes, which triggers the
                // bookmark save.
                switch (evt.Key) {
                case Key.Back:
                case Key.Left:
                case Key.BrowserBack:
                    move(book, current, w, imgs, progress, MoveDir.NewRel(-1));
                    break;
                case Key.Space:
                case Key.Right:
                case Key.BrowserForward:
                    move(book, current, w, imgs, progress, MoveDir.NewRel(1));
                    break;
                case Key.End:
                    move(book, current, w, imgs, progress, MoveDir.NewAbs(book.count-1));
                    break;
                case Key.Home:
                    move(book, current, w, imgs, progress, MoveDir.NewAbs(0));
                    break;
                case Key.Escape:
                    w.Close();
                    break;
                }
            };

            // Run blocks until the window closes and returns the application's exit code.
            return new Application().Run(w);
        }
    }
}
