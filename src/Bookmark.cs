/*
 * Keeps a map from names to integer values and saves or loads it as an XML file. Because
 * XmlSerializer cannot write a Dictionary, the map is exposed to it as an array of name/value
 * entries. On save the array is built from the map, and on load it is added back into a fresh map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.FSharp.Core;

using System.Xml.Serialization;
namespace ComicsDisplay
{
    [CompilationMapping(SourceConstructFlags.ObjectType)]
    [Serializable()]
    public class BookmarkEntry
    {
        public BookmarkEntry()
        {
            this.Name = null;
            this.Value = 0;
        }
        public string Name;
        public int Value;
    }
    [CompilationMapping(SourceConstructFlags.ObjectType)]
    [Serializable()]
    public class Bookmarks
    {
        /// <summary>
        /// This map is the only store: comics returns it directly, so edits made through comics
        /// show up in Entries and Save.
        /// </summary>
        internal Dictionary<string, int> pages;
        public Bookmarks()
        {
            this.pages = new Dictionary<string, int>();
        }

        [CompilationMapping(SourceConstructFlags.Field, 0)]
        [XmlIgnore]
        public Dictionary<string, int> comics
        {
            get
            {
                return this.pages;
            }
        }

        [XmlArray("BookmarksCollection")]
        public BookmarkEntry[] Entries
        {
            get
            {
                // The array is a new snapshot in dictionary enumeration order, so editing its
                // elements does not change the map.
                List<BookmarkEntry> entries = new List<BookmarkEntry>();

                using (var enumerator = this.pages.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        KeyValuePair<string, int> bookmark = enumerator.Current;
                        entries.Add(new BookmarkEntry { Name = bookmark.Key, Value = bookmark.Value });
                    }
                }
                return entries.ToArray();
            }
            set
            {
                int i;
                // Entries are added to the existing map without clearing it, and a repeated or
                // null Name makes Dictionary.Add throw, so such XML fails to load.
                for (i = 0; i < value.Length; ++i)
                {
                    BookmarkEntry entry = value[i];
                    this.pages.Add(entry.Name, entry.Value);

                }
                
            }
        }

        // Writes these bookmarks as XML to the file, replacing what was there.
        public void Save(string path)
        {
            using (var stream = File.Create(path))
            {
                new XmlSerializer(typeof(Bookmarks)).Serialize(stream, this);
            }
        }

        public static Bookmarks Load(string path)
        {
            // File.OpenRead throws if the file is missing.
            using (var stream = File.OpenRead(path))
            {
                return (Bookmarks)new XmlSerializer(typeof(Bookmarks)).Deserialize(stream);
            }
        }
    }
}
