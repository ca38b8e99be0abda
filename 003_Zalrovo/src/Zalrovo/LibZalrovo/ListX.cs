/*
 * Holds an ordered list of byte arrays and converts it to and from one flat buffer. Add, Replace,
 * Insert and indexer writes store clones of the caller's arrays. Most mutators set isChanged,
 * while Init, Get, Set and Set4 clear it. Get and Set use a leading area of Ksb.WidthX bytes, Get4
 * and Set4 a fixed 4-byte area, and while parsing each element's size is read with GetX at its own
 * start. The text, range, count and RemoveAllData helpers skip item 0, and currID is a cursor
 * shared by Insert, Up and Down.
 */
using LibZalrovo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Zalrovo.LibZalrovo
{
    public class ListX : IEnumerable<byte[]>
    {
        /// <summary>
        /// Backing store. The indexer getter and Get(int) hand out these arrays themselves, so
        /// edits made through them do not set isChanged.
        /// </summary>
        private readonly List<byte[]> _data;
        /// <summary>
        /// Cursor for Insert, Up and Down. At -1 or any out-of-range value, Insert appends and Up
        /// and Down do nothing.
        /// </summary>
        public int currID = -1;
        /// <summary>
        /// Set by the mutating methods and cleared by Init, Get, Set and Set4, so it reports edits
        /// since the last load or serialization.
        /// </summary>
        public bool isChanged;
        public ListX()
        {
            _data = new List<byte[]>();
        }
        /// <summary>
        /// Total byte count of all elements, with null elements counting as 0; GetLength() computes
        /// the same value.
        /// </summary>
        public int LenX => _data.Sum(arr => arr?.Length ?? 0);
        public int Count => _data.Count;
        public byte[] this[int index]
        {
            get
            {
                if (index < 0 || index >= _data.Count)
                    return null; // 越界返回 null
                return _data[index];
            }
            set
            {
                if (index < 0 || index >= _data.Count || value == null)
                    return; // 越界或 null 忽略
                // Cloned, so later changes to the caller's array do not reach the list.
                _data[index] = (byte[])value.Clone();
                isChanged = true;
            }
        }
        /// <summary>
        /// Rebuilds the list as maxCount one-byte zero arrays; Add clones nullArr, so each slot
        /// gets its own array. A maxCount of 0 or less returns before Clear and leaves the contents
        /// as they are.
        /// </summary>
        public void Init(int maxCount)
        {
            if (maxCount <= 0)
                return;
            Clear();
            byte[] nullArr = new byte[] { 0x00 };
            for (int l = 0; l < maxCount; l++)
                Add(nullArr);
            // Reset after the Adds, each of which set it, so a freshly initialised list counts as
            // unchanged.
            isChanged = false;
        }  
        /// <summary>
        /// Returns null when IsNull holds. Otherwise it drops one trailing all-zero element and
        /// copies the elements in order after a leading area of Ksb.WidthX(total length) bytes,
        /// then passes the whole buffer to Ksb.SetX.
        /// </summary>
        public virtual byte[] Get()
        {
            if (IsNull())
            {
                return null;
            }
            if (IsNullEnd())
            {
                // Only the last element is checked, and it is removed once; this edit is part of
                // serializing and isChanged is cleared right after.
                RemoveAt(Count - 1);
            }
            // 本地转换
            isChanged = false;
            // Example: elements of 3 and 5 bytes give intX 8; if WidthX(8) is w, the buffer is 8 +
            // w bytes and copying begins at offset w.
            int intX = LenX;
            int dataStart = Ksb.WidthX(intX);
            byte[] result = new byte[intX + dataStart];
            foreach (byte[] bytes in _data)
            {
                if (bytes != null)
                {
                    // Null elements are skipped, matching LenX, which counts them as 0.
                    bytes.CopyTo(result, dataStart);
                    dataStart += bytes.Length;
                }
            }
            // Runs after the copy, when the first WidthX(intX) bytes are still untouched by the
            // loop.
            Ksb.SetX(result);
            return result;
        }
        /// <summary>
        /// Parses dat into elements. It skips Ksb.WidthX(dat, 0) leading bytes, then reads a size n
        /// with Ksb.GetX at the current offset and copies n bytes from that same offset, so each
        /// stored element includes the bytes GetX read.
        /// </summary>
        public virtual bool Set(byte[] dat)
        {
            _data.Clear();
            // Null or one-byte input leaves a single Ksb.NullX() element and returns false;
            // isChanged is cleared even though Add set it.
            if (dat == null || dat.Length <= 1)
            {
                Add(Ksb.NullX());
                isChanged = false;
                return false;
            }
            int start = Ksb.WidthX(dat, 0);
            while (true)
            {
                int n = Ksb.GetX(dat, start);
                // Stops at a zero size or a size that would run past the end, so trailing bytes
                // that do not form a whole element are dropped without error.
                if (n + start > dat.Length || n == 0)
                    break;
                _data.Add(Ksb.Copy(dat, start, n));
                start += n;
            }
            isChanged = false;
            // True means the input was long enough to parse, even if no element was read.
            return true;
        }

        #region IEnumerable 实现

        /// <summary>
        /// Enumerates the backing list directly, so modifying the ListX during a foreach throws, as
        /// List&lt;T&gt; enumeration does.
        /// </summary>
        public IEnumerator<byte[]> GetEnumerator()
        {
            return _data.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _data.GetEnumerator();
        }

        #endregion

        #region 常用方法

        /// <summary>
        /// Returns the stored array, not a copy, or null when the index is out of range; Str, StrX,
        /// GetX and WidthX read through it.
        /// </summary>
        public byte[] Get(int index)
        {
            if (index < 0 || index >= _data.Count)
                return null;
            return _data[index];
        }
        /// <summary>
        /// Null gives false; anything else is cloned, appended and marks the list changed.
        /// </summary>
        public bool Add(byte[] item)
        {
            if (item == null)
                return false;
            _data.Add((byte[])item.Clone());
            isChanged = true;
            return true;
        }
        /// <summary>
        /// Appends a single zero byte, the same placeholder Init uses.
        /// </summary>
        public bool AddNew()
        {
            byte[] bytes = new byte[1];
            return Add(bytes);
        }
        /// <summary>
        /// In range this replaces instead of inserting, and returns false when the content is
        /// already equal. Out of range it appends. A null item returns false either way.
        /// </summary>
        public bool Add(int index, byte[] item)
        {
            if (index < 0 || index >= _data.Count || item == null)
                return Add(item);
            return Replace(index, item);
        }
        public bool RemoveAt(int index)
        {
            if (index < 0 || index >= _data.Count)
                return false;
            _data.RemoveAt(index);
            isChanged = true;
            return true;
        }
        /// <summary>
        /// Matches by content with SequenceEqual and removes only the first match.
        /// </summary>
        public bool Remove(byte[] item)
        {
            if (item == null)
                return false;
            int index = _data.FindIndex(x => x.SequenceEqual(item));
            if (index < 0)
                return false;
            _data.RemoveAt(index);
            isChanged = true;
            return true;
        }
        /// <summary>
        /// An already empty list returns false and leaves isChanged as it was.
        /// </summary>
        public bool Clear()
        {
            if (_data.Count <= 0)
                return false;
            _data.Clear();
            isChanged = true;
            return true;
        }
        /// <summary>
        /// A bad index, a null item or identical content returns false, so true means the stored
        /// bytes really changed.
        /// </summary>
        public bool Replace(int index, byte[] item)
        {
            if (index < 0 || index >= _data.Count || item == null)
                return false;
            if (_data[index].SequenceEqual(item))
                return false;
            _data[index] = (byte[])item.Clone();
            isChanged = true;
            return true;
        }
        /// <summary>
        /// Places the item right after the cursor item and moves currID onto it. Example: Count 3
        /// and currID 1 put the item at index 2 and currID becomes 2; currID 2 appends and becomes
        /// 3; currID -1 appends and becomes the last index.
        /// </summary>
        public bool Insert(byte[] item)
        {
            if (item == null)
                return false;
            if (currID < 0 || currID >= _data.Count)
            {
                Add(item); // 插入到末尾
                currID = Count - 1;
                return true;
            }
            currID++;
            if (currID >= _data.Count)
            {
                Add(item);
                return true;
            }
            _data.Insert(currID, (byte[])item.Clone());
            isChanged = true;
            return true;
        }
        /// <summary>
        /// False for an invalid index; otherwise a byte-by-byte content comparison with dat.
        /// </summary>
        public bool Compare(int index, byte[] dat)
        {
            byte[] tmp = Get(index);
            if (tmp == null)
                return false;
            return tmp.SequenceEqual(dat);
        }
        /// <summary>
        /// Inserts the non-null items, cloned, in their given order starting at index, which
        /// advances after each so they stay consecutive. Once index reaches Count, the rest are
        /// appended.
        /// </summary>
        public bool InsertRange(int index, IEnumerable<byte[]> items)
        {
            if (items == null)
                return false;
            bool insertedAny = false;
            foreach (var item in items)
            {
                if (item != null)
                {
                    if (index >= Count)
                    {
                        _data.Add((byte[])item.Clone());
                        index++;
                    }
                    else
                    {
                        _data.Insert(index++, (byte[])item.Clone());
                    }
                    insertedAny = true;
                }
            }
            if (insertedAny)
                isChanged = true;
            return insertedAny;
        }
        #endregion
        
        #region FormBank
        #region ListView
        public int GetLength() => _data.Sum(arr => arr?.Length ?? 0);
        /// <summary>
        /// Gives 0 for an out-of-range index or a null element.
        /// </summary>
        public int GetLength(int index) => index >= 0 && index < _data.Count ? (_data[index]?.Length ?? 0) : 0;
        /// <summary>
        /// Example: three elements each {0x00} total 3 bytes against Count 3, so the list counts as
        /// empty, and so does an empty list (0 &lt;= 0). Content is not read, so a single element
        /// {0x05} also qualifies.
        /// </summary>
        public virtual bool IsNull()
        {
            // 如果总长度小于等于Count，那么有数据肯定是空的 
            if (GetLength() <= Count)
                return true;
            return false;
        }
        /// <summary>
        /// Out-of-range indexes count as empty. Otherwise it is true only when every byte is zero,
        /// so a zero-length array also counts.
        /// </summary>
        public virtual bool IsNull(int index)
        {
            if (index < 0 || index >= _data.Count)
            {
                return true;
            }
            foreach (byte b in _data[index])
            {
                if (b != 0x00)
                    return false;
            }
            return true;
        }
        /// <summary>
        /// On an empty list this checks index -1, which IsNull(int) treats as empty, so it returns
        /// true.
        /// </summary>
        public bool IsNullEnd()
        {
            if (IsNull(_data.Count-1))
            {
                return true;
            }
            return false;
        }        
        public  bool IsEmpty => _data.Count == 0;        
        public int IndexOf(byte[] item)
        {
            if (item == null)
                return -1;

            return _data.FindIndex(x => x.SequenceEqual(item));
        }
        /// <summary>
        /// This and the other predicate helpers throw ArgumentNullException for a null predicate
        /// instead of passing it on to List&lt;T&gt;.
        /// </summary>
        public int FindIndex(Predicate<byte[]> match)
        {
            return match != null ? _data.FindIndex(match) : throw new ArgumentNullException(nameof(match));
        }
        public bool Contains(byte[] item)
        {
            if (item == null)
                return false;

            return _data.Exists(x => x.SequenceEqual(item));
        }
        public bool Exists(Predicate<byte[]> match)
        {
            return match != null ? _data.Exists(match) : throw new ArgumentNullException(nameof(match));
        }
        public byte[] Find(Predicate<byte[]> match)
        {
            return match != null ? _data.Find(match) : throw new ArgumentNullException(nameof(match));
        }
        public List<byte[]> FindAll(Predicate<byte[]> match)
        {
            return match != null ? _data.FindAll(match) : throw new ArgumentNullException(nameof(match));
        }
        public void Sort()
        {
            // Byte by byte, then the shorter first: List.Sort has no default order for byte arrays.
            _data.Sort((a, b) =>
            {
                // Zip stops at the shorter array, and FirstOrDefault yields 0 when every pair
                // matches. For example, {1,2} against {1,2,0} gives 0, so the lengths decide and
                // {1,2} comes first, while {1,3} against {1,2,0} gives 1 at the second pair.
                int c = a.Zip(b, (x, y) => x.CompareTo(y)).FirstOrDefault(d => d != 0);
                return c != 0 ? c : a.Length.CompareTo(b.Length);
            });
            // Set even when the order did not actually change; the other two Sort overloads do the
            // same.
            isChanged = true;
        }
        public void Sort(IComparer<byte[]> comparer)
        {
            _data.Sort(comparer);
            isChanged = true;
        }
        public void Sort(Comparison<byte[]> comparison)
        {
            if (comparison == null)
                throw new ArgumentNullException(nameof(comparison));
            _data.Sort(comparison);
            isChanged = true;
        }
        /// <summary>
        /// Removes the element at start and all after it; an out-of-range start does nothing.
        /// LimitX uses this to keep the first max elements.
        /// </summary>
        public void RemoveRange(int start)
        {
            if (start < 0 || start >= _data.Count || Count <= 0)
                return;
            _data.RemoveRange(start, Count - start);
            isChanged = true;
        }
        /// <summary>
        /// A new outer array that holds the same element arrays as the list.
        /// </summary>
        public byte[][] ToArray()
        {
            return _data.ToArray();
        }
        /// <summary>
        /// Each item goes through Add, so nulls are skipped and the rest are cloned; returns true
        /// if at least one was added.
        /// </summary>
        public bool AddRange(IEnumerable<byte[]> items)
        {
            if (items == null)
                return false;
            bool addedAny = false;
            foreach (var item in items)
            {
                if (Add(item))
                    addedAny = true;
            }
            return addedAny;
        }
        /// <summary>
        /// Selection indices are shifted by one, so selection 0 maps to item 1 and item 0 never
        /// falls in a range. The shifted Stop must be below Count, and sel.Count items are taken.
        /// Example: Start 0 and Stop 1 read from item 1 and need at least 3 elements.
        /// </summary>
        public List<byte[]> GetRange(IntSelect sel)
        {
            if (sel.IsDisable) return null;
            int start = sel.Start + 1;
            int stop = sel.Stop + 1;
            if (start < 0 || stop >= _data.Count || start > stop)
                return null;
            return _data.GetRange(start, sel.Count);
        }
        public List<byte[]> CutRange(IntSelect sel)
        {
            List<byte[]> datas = GetRange(sel);
            if (datas == null) 
                return null;
            // Removes the same shifted span that GetRange just returned, so the returned arrays
            // are no longer in the list.
            _data.RemoveRange(sel.Start + 1, sel.Count);
            isChanged = true;
            return datas;
        }
        /// <summary>
        /// Start and Stop index the list directly here, without the one-element shift that GetRange
        /// and CutRange apply.
        /// </summary>
        public virtual bool RemoveRange(IntSelect sel)
        {
            if (sel.Start < 0 || sel.Stop >= _data.Count || Count <= 0)
                return false;
            if (sel.Count == 1)
            {
                _data.RemoveAt(sel.Start);
            }
            else
            {
                _data.RemoveRange(sel.Start, sel.Count); // 一次移除多个
            }
            isChanged = true;
            return true;
        } 
        /// <summary>
        /// Keeps only item 0 and returns false when there is nothing after it.
        /// </summary>
        public bool RemoveAllData()
        {
            if (_data == null || _data.Count <= 1)
                return false;
            _data.RemoveRange(1, Count-1);
            isChanged = true;
            return true;
        }
        /// <summary>
        /// Swaps the cursor item with the one before it and moves currID along, so the cursor keeps
        /// following the same data; currID must be between 1 and Count - 1.
        /// </summary>
        public bool Up()
        {
            if (currID <= 0 || currID >= _data.Count)
            return false;

            // 交换数据
            (_data[currID], _data[currID - 1]) = (_data[currID - 1], _data[currID]);

            currID--;
            isChanged = true;
            return true;
        }
        /// <summary>
        /// Mirror of Up; currID must be between 0 and Count - 2.
        /// </summary>
        public bool Down()
        {
            if (currID < 0 || currID >= _data.Count - 1)
                return false;
            
            // 交换数据
            (_data[currID], _data[currID + 1]) = (_data[currID + 1], _data[currID]);
            currID++;
            isChanged = true;
            return true;
        }
        #endregion
        #region Language
        /// <summary>
        /// Decodes the element with the UTF8X extension; an out-of-range index gives an empty
        /// string.
        /// </summary>
        public string Str(int index)
        {
            if (index < 0 || index >= _data.Count)
                return "";
            return Get(index).UTF8X();
        }
        /// <summary>
        /// Unchanged content returns false, an existing index is replaced, and an out-of-range
        /// index appends the text.
        /// </summary>
        public bool Str(int index, string str)
        {
            byte[] bytes = str.UTF8X();
            if (Compare(index, bytes))
                return false;
            return Add(index, bytes);
        }
        /// <summary>
        /// Builds one line per element from item 1, as "i - " followed by text decoded from offset
        /// Ksb.WidthX(length) and passed through Ksb.StrLimit with 30, with newlines between lines.
        /// With at most one element it returns "1 - ".
        /// </summary>
        public string TextAllGroupName
        {
            get
            {
                if (_data.Count <= 1)
                    return "1 - ";
                StringBuilder str = new StringBuilder();
                for (int i = 1; i < _data.Count; i++)
                {
                    byte[] bytes = _data[i];
                    if (bytes != null)
                    {
                        string cur = $"{i} - ";
                        // A one-byte element adds only its prefix and ends the loop, so later
                        // elements are not listed.
                        if (bytes.Length == 1)
                        {
                            str.Append(cur);
                            break;
                        }                            
                        int cur0 = Ksb.WidthX(bytes.Length);
                        cur += bytes.UTF8X(cur0);
                        str.Append(Ksb.StrLimit(cur, 30));
                        if (i != _data.Count - 1)
                            str.Append("\n");
                    }
                }
                return str.ToString();
            }
        }
        /// <summary>
        /// Uses the same layout as TextAllGroupName, but the text starts further in, past
        /// WidthX(length) and then past the size GetX reads at that offset. Only a Count of 1 gives
        /// "1 - "; an empty list gives an empty string.
        /// </summary>
        public string TextAllPackageName
        {
            get
            {
                if (_data.Count == 1)
                    return "1 - ";
                StringBuilder str = new StringBuilder();
                for (int i = 1; i < _data.Count; i++)
                {
                    byte[] bytes = _data[i];
                    if (bytes != null)
                    {
                        string cur = $"{i} - ";
                        if (bytes.Length == 1)
                        {
                            str.Append(cur);
                            break;
                        }    
                        int cur0 = Ksb.WidthX(bytes.Length);
                        cur0 += bytes.GetX(cur0);
                        cur += bytes.UTF8X(cur0);
                        str.Append(Ksb.StrLimit(cur, 30));
                        if (i != _data.Count - 1)
                            str.Append("\n");
                    }
                }
                return str.ToString();
            }
        }
        #endregion
        #region Binary
        /// <summary>
        /// Gives 0 for an out-of-range index; otherwise GetX on the stored element at start.
        /// </summary>
        public int GetX(int index, int start)
        {
            if (index < 0 || index >= _data.Count)
                return 0;
            return Get(index).GetX(start);
        }
        public int GetX(int index) => GetX(index, 0);
        public int WidthX(int index)
        {
            if (index < 0 || index >= _data.Count)
                return 0;
            return Ksb.WidthX(Get(index));
        }
        public string StrX(int index, int start)
        {
            if (index < 0 || index >= _data.Count)
                return "";
            return Get(index).UTF8X(start);
        }
        /// <summary>
        /// Cuts element index down based on stop, then calls SetX on it; the index must be valid.
        /// X1 is WidthX of the element and X2 is WidthX of stop - X1. If X2 is smaller, the first
        /// byte is dropped and the next stop - 1 kept, so stop 10 gives 9 bytes. If they are equal,
        /// the first stop bytes are kept. If X2 is larger, nothing changes.
        /// </summary>
        public void SubX(int index, int stop)
        {
            int X1 = _data[index].WidthX();
            int X2 = (stop - X1).WidthX();
            if (X2 < X1)
            {
                byte[] bs = new byte[stop - 1];
                Array.Copy(_data[index], 1, bs, 0, bs.Length);
                _data[index] = (byte[])bs.Clone();
            }
            else if (X2 == X1)
            {
                byte[] bs = new byte[stop];
                Array.Copy(_data[index], 0, bs, 0, bs.Length);
                _data[index] = (byte[])bs.Clone();
            }
            else return;
            _data[index].SetX();
            isChanged = true;
        }
        /// <summary>
        /// Reads LenX with GetX at start, skips Ksb.WidthX(LenX) bytes, then steps through inner
        /// segments whose sizes come from GetX, counting them. Returns null for null input, a LenX
        /// of 1 or less, a zero-size segment, or segments that do not end exactly at start + LenX.
        /// </summary>
        public static IntCheck CheckX(byte[] chkData, int start)
        {
            if (chkData == null) return null;
            IntCheck intCheck = new IntCheck
            {
                LenX = Ksb.GetX(chkData, start),
                Count = 0
            };
            if (intCheck.LenX <= 1)
                return null;
            int end = start + intCheck.LenX;
            start += Ksb.WidthX(intCheck.LenX);
            while (start < end)
            {
                int n = Ksb.GetX(chkData, start);
                if (n == 0) break;
                start += n;
                intCheck.Count += 1;
            }
            if (start != end)
                return null;
            return intCheck;
        }
        public static IntCheck CheckX(byte[] chkData) => CheckX(chkData, 0);
        /// <summary>
        /// Null for an index outside 0 to Count - 1; otherwise the static check on that element
        /// from offset 0.
        /// </summary>
        public virtual IntCheck CheckX(int index)
        {
            if (index < 0 || index >= Count)
                return null;
            return CheckX(_data[index], 0);
        }
        /// <summary>
        /// Needs at least two elements, an item 0 whose length equals the GetX value read from it,
        /// and every later item passing CheckX. Only PackageMax is set, to the largest inner
        /// segment count among items 1 onward.
        /// </summary>
        public IntCheck CheckListFile()
        {
            if (_data.Count < 2)
                return null;
            IntCheck intCheck = new IntCheck();
            if (_data[0].Length != _data[0].GetX())
                return null;
            for (int i = 1; i < Count; i++)
            {
                IntCheck check = CheckX(_data[i], 0);
                if (check == null) return null;
                if (intCheck.PackageMax < check.Count)
                    intCheck.PackageMax = check.Count;
            }
            return intCheck;
        }
        /// <summary>
        /// Counts inner segments after the WidthX prefix. It returns 0 for a bad index, a null
        /// element, a zero-size segment or a walk that overshoots the end, and also for an element
        /// that has no segments.
        /// </summary>
        public int InternalCountX(int index)
        {
            if (index < 0 || index >= _data.Count)
                return 0;
            byte[] bytes = _data[index];
            if (bytes == null) return 0;
            int start = bytes.WidthX();
            int j = 0;
            while (start < bytes.Length)
            {
                int n = bytes.GetX(start);
                if (n == 0) return 0;
                start += n;
                j++;
            }
            if (start == bytes.Length)
                return j;
            else return 0;
        }
        /// <summary>
        /// Largest segment count over items 1 onward; item 0 is not counted.
        /// </summary>
        public int InternalCountX()
        {
            int n = 0;
            for (int i = 1; i < Count; i++)
            {
                n = Math.Max(n, InternalCountX(i));
            }
            return n;
        }
        /// <summary>
        /// For each element from item 1 that is longer than one byte, walks past max inner segments
        /// after its WidthX prefix. If bytes remain beyond that point, SubX cuts the element there.
        /// Returns notice text from Workdata.ML when any element was cut, otherwise null.
        /// </summary>
        public string LimitInternalX(int max)
        {
            bool flag = false;
            for (int i = 1; i < Count; i++)
            {
                if (_data[i] != null && _data[i].Length > 1)
                {
                    int cur = _data[i].WidthX();
                    for (int j = 0; j < max; j++)
                    {
                        cur += _data[i].GetX(cur);
                    }
                    if (cur < _data[i].Length)
                    {
                        flag = true;
                        SubX(i, cur);
                    }
                }
            }
            if (!flag) return null;
            else return Workdata.ML.GetText("Lx_KeyCountModified", "键数量修改!");
        }
        /// <summary>
        /// Keeps the first max elements and returns null when nothing had to be removed, otherwise
        /// a notice text.
        /// </summary>
        public string LimitX(int max)
        {
            if (Count <= max) return null;
            RemoveRange(max);
            return Workdata.ML.GetText("Lx_GroupCountModified", "组数量修改!");
        }
        /// <summary>
        /// Keeps the longest run of elements from item 0 whose total length fits in max - 4; the 4
        /// equals the leading area Get4 adds. Example: max 20 leaves 16, and lengths 5, 6, 7 sum to
        /// 5, 11, 18, so index 2 and everything after it are removed.
        /// </summary>
        public string LimitSpec(int max)
        {
            max -= 4;
            int sum = 0;
            for (int i = 0; i < Count; i++)
            {
                sum += _data[i].Length;
                if (sum > max)
                {
                    RemoveRange(i);
                    return Workdata.ML.GetText("Lx_SpaceModified", "空间大小修改!");
                }
            }
            return null;
        }
        /// <summary>
        /// Copies all elements after a 4-byte leading area, then applies Ksb.CRC4 and then Ksb.U16S
        /// to the whole buffer. Returns null when the elements total 4 bytes or less. Unlike Get,
        /// it keeps a trailing empty element and leaves isChanged as it is.
        /// </summary>
        public virtual byte[] Get4()
        {
            int intX = LenX;
            if (intX <= 4)
            {
                return null;
            }
            int dataStart = 4;
            byte[] bytes = new byte[intX + dataStart];
            foreach (byte[] data in _data)
            {
                if (data != null)
                {
                    data.CopyTo(bytes, dataStart);
                    dataStart += data.Length;
                }
            }
            Ksb.CRC4(bytes);
            Ksb.U16S(bytes, 0, bytes.Length);
            return bytes;
        }
        /// <summary>
        /// Parses like Set but from the fixed offset 4. Input shorter than 4 bytes returns false
        /// before Clear, so the current contents stay. Any other input returns true, even if no
        /// element was read.
        /// </summary>
        public virtual bool Set4(byte[] dat)
        {
            if (dat == null || dat.Length < 4)
                return false;
            int start = 4;
            _data.Clear();
            while (true)
            {
                int n = Ksb.GetX(dat, start);
                if (n + start > dat.Length || n == 0)
                    break;
                _data.Add(Ksb.Copy(dat, start, n));
                start += n;
            }
            isChanged = false;
            return true;
        }
        #endregion
        #endregion
    }
}
