/*
 * Keeps an ordered list of entries parsed from a delimited string, each optionally split at its
 * first colon into a type and a value. LoadFromString replaces the contents and can drop exact
 * duplicates. GetListForType and SetListForType read and replace the values of one type. ToString
 * rejoins with ';' whatever delimiters were parsed, and ToString(int) shortens the result by
 * dropping entries and marking gaps with "...".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TellJiraBitBucketBuildIsDone
{
    class JiraBuildList : IEnumerable<string>
    {
        class Entry
        {
            public string ItemType;
            public string ItemValue;
            public override string ToString()
            {
                return string.IsNullOrEmpty(ItemType) ? ItemValue : $"{ItemType}:{ItemValue}";
            }

            /// <summary>
            /// Counts the colon even when ItemType is empty, so an untyped "abc" measures 4 while
            /// printing as 3 characters.
            /// </summary>
            public int StringLength => ItemType.Length + 1 + ItemValue.Length;
        }

        private List<Entry> _contents = new List<Entry>();

        internal JiraBuildList(string original) { LoadFromString(original, true); }
        internal JiraBuildList(string original, bool stripDupes) { LoadFromString(original, stripDupes); }
        internal JiraBuildList(string original, bool stripDupes, char[] setDelimiters)
        {
            LoadFromString(original, stripDupes, setDelimiters);
        }

        public void AddItem(string itemType, string itemValue)
        {
            _contents.Add(new Entry { ItemType = itemType, ItemValue = itemValue });
        }

        public void InsertItem(string itemType, string itemValue)
        {
            _contents.Insert(0, new Entry { ItemType = itemType, ItemValue = itemValue });
        }

        public bool ContainsItem(string itemType, string itemValue)
        {
            return _contents.Any(e => e.ItemType == itemType && e.ItemValue == itemValue);
        }

        public void StripDupes()
        {
            var list = ToString();
            LoadFromString(list, true);
        }

        /// <summary>
        /// Empty pieces are dropped, so ";;a" yields one entry. The split applies only when a colon
        /// exists and is not last: "a:b:c" gives type "a" and value "b:c", ":b" gives an empty
        /// type, and "a:" stays an untyped value.
        /// </summary>
        internal void LoadFromString(string value, bool stripDupes, char[] setDelimiters = null)
        {
            if (setDelimiters == null) setDelimiters = new[] { ';' };
            _contents = new List<Entry>();
            if (string.IsNullOrEmpty(value))
            {
                return;
            }
            var listOfItems = value.Split(setDelimiters, StringSplitOptions.RemoveEmptyEntries).ToList();
            foreach (var item in listOfItems)
            {
                var colonPos = item.IndexOf(":", StringComparison.InvariantCultureIgnoreCase);
                var itemType = "";
                var itemValue = item;
                if (colonPos >= 0 && colonPos + 1 < item.Length)
                {
                    itemType = item.Substring(0, colonPos);
                    itemValue = item.Substring(colonPos + 1, item.Length - colonPos - 1);
                }
                if (!stripDupes || !ContainsItem(itemType, itemValue))
                    AddItem(itemType, itemValue);
            }
        }

        public List<string> GetListForType(string itemType)
        {
            return _contents.Where(e => e.ItemType == itemType).Select(e => e.ItemValue).ToList();
        }

        /// <summary>
        /// Missing values are inserted one by one at index 0, so they end up in reverse order ahead
        /// of the rest. Example: [b:1, x:9] set to b [1,2,3] becomes [b:3, b:2, b:1, x:9]. A null
        /// list removes every entry of the type.
        /// </summary>
        public void SetListForType(string itemType, IEnumerable<string> itemValues)
        {
            var newList = itemValues == null ? new List<string>() : itemValues.ToList();
            for (var i = 0; i < _contents.Count; i++)
            {
                while (i < _contents.Count && _contents[i].ItemType == itemType
                                           && !newList.Contains(_contents[i].ItemValue))
                    // this is a hack as _contents[i].itemValue is not in newList won't be added later
                    _contents.RemoveAt(i);
            }

            foreach (var newVal in newList)
            {
                if (!ContainsItem(itemType, newVal)) InsertItem(itemType, newVal);
            }
        }
        static string Right(string target, int maxLen)
        {
            return target.Length <= maxLen ? target : target.Substring(target.Length - maxLen);
        }

        /// <summary>
        /// The first entry is always taken even if too long, and an entry that does not fit is
        /// skipped while later ones may still fit. Example with max 7: "aaa", "bbbbbbb", "cc" gives
        /// "aaa;cc", because 3+8+1 &gt; 7 but 3+3+1 = 7.
        /// </summary>
        static string TakeListUptoLength(IEnumerable<Entry> list, int maxLength)
        {
            return list.Aggregate("", (cur, next) => cur == "" ? next.ToString() :
                cur.Length + next.StringLength + 1 <= maxLength ? $"{cur};{next}" : cur);
        }

        /// <summary>
        /// Walks from the end and prepends, so the kept entries stay in their original order.
        /// </summary>
        static string TakeEndOfListUptoLength(IEnumerable<Entry> list, int maxLength)
        {
            return list.Reverse().Aggregate("", (cur, next) => cur == "" ? next.ToString() :
            cur.Length + next.StringLength + 1 <= maxLength ? $"{next};{cur}" : cur);
        }

        private static IEnumerable<T> SkipLastItems<T>(IEnumerable<T> listOfItems, int itemsToSkip)
        {
            return listOfItems.Reverse().Skip(itemsToSkip).Reverse();
        }
        public IEnumerator<string> GetEnumerator()
        {
            return _contents.Select(e => e.ToString()).GetEnumerator();
        }

        public override string ToString()        // overridded version (override base class)
        {
            return string.Join(";", _contents.Select(i => i.ToString()).ToArray());
        }
        public string ToString(string SetDelimiter)
        {
            return string.Join(SetDelimiter, _contents.Select(i => i.ToString()).ToArray());
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// A limit of 10 or less, or a single entry, falls back to trailing characters. An existing
        /// leading or trailing "..." entry is kept and the list is filled from the other side.
        /// </summary>
        public string ToString(int maxLength)
        {
            var fullString = ToString();
            if (maxLength <= 0 || maxLength >= fullString.Length) return fullString;

            if (maxLength <= 10 || _contents.Count <= 1)
            {
                return Right(fullString, maxLength);
            }
            var lastLen = _contents.Last().StringLength;
            var firstLen = _contents.First().StringLength;
            if (fullString.StartsWith("...;"))
            {
                if (lastLen + 4 > maxLength) // Cut off the beginning
                {
                    return "..." + Right(_contents.Last().ToString(), maxLength - 3);
                }
                return "...;" + TakeEndOfListUptoLength(_contents, maxLength - 4);
            }
            if (fullString.EndsWith(";..."))
            {
                if (firstLen + 4 > maxLength) // Cut off the end
                {
                    return string.Concat(_contents.First().ToString().Take(maxLength - 3)) + "...";
                }
                return TakeListUptoLength(_contents, maxLength - 4) + ";...";
            }
            // The 5 covers ";...;". Example: "aaaa;bbbb;cccc;dddd" (19) with max 15 gives 5+5+5 =
            // 15, and a front budget of 5 holds only "aaaa", producing "aaaa;...;dddd".
            if (firstLen + lastLen + 5 <= maxLength)
            {
                // A "..." already in second place is reused, and the tail is filled from the
                // entries after it.
                if (_contents[1].ToString() == "..." && _contents.Count > 3)
                {
                    return
                        $"{_contents.First()};...;{TakeEndOfListUptoLength(_contents.Skip(2), maxLength - firstLen - 5)}";
                }

                if (_contents[_contents.Count - 2].ToString() == "...")
                {
                    return
                        $"{TakeListUptoLength(SkipLastItems(_contents.AsEnumerable(), 2), maxLength - lastLen - 5)};...;{_contents.Last()}";
                }
                return $"{TakeListUptoLength(SkipLastItems(_contents, 1), maxLength - lastLen - 5)};...;{_contents.Last()}";
            }
            // When first and last together are too long, only the last entry is kept, cut to its
            // trailing characters if it still exceeds the limit.
            if (lastLen + 4 > maxLength) return "..." + Right(_contents.Last().ToString(), maxLength - 3);
            return $"...;{_contents.Last()}";
        }
    }
}
