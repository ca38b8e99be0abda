/*
 * Keeps an ordered list of (Group, Soft) pairs, plus a separate list of group names. Every
 * mutating member sets isChanged, and Save writes only when that flag is set, to a file located by
 * KyFile.Kyf.GetPath. The file format is an Int32 count followed by Group and Soft as
 * length-prefixed UTF-8 strings; Read parses the same layout. GetRun turns each pair's group name
 * into its index in groupNameS and returns a ListMateRun of (index, Soft), which GetTarget
 * searches by Soft. Up and Down move the item at currID, which the caller sets beforehand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Zalrovo.LibZalrovo;
using ListGroupSoft = System.Collections.Generic.List<System.ValueTuple<string, string>>;

namespace Zalrovo.LibKy
{
    /// <summary>
    /// 用于存储关联的数据
    /// 不应该直接新增,应该先想方法创建空
    /// </summary>
    public class ListMateData : IEnumerable<(string Group, string Soft)>
    {
        /// <summary>
        /// The list is public, so edits made through it directly do not set isChanged, and Save
        /// will skip them unless the flag is set some other way.
        /// </summary>
        public List<(string Group, string Soft)> _data = new List<(string Group, string Soft)>();
        public int Count { get { return _data.Count; } }
        /// <summary>
        /// MaxCount is enforced only by Insert. Add and the indexer can grow or change the list
        /// without checking it.
        /// </summary>
        public int MaxCount = 100;
        public (string Group, string Soft) this[int index] 
        {
            get
            {
                return _data[index];
            }
            set
            {
                // Setting through the indexer marks the list changed but does not check whether
                // Soft is already used by another pair.
                _data[index] = value;
                isChanged = true;
            }
        }
        /// <summary>
        /// 判断组是否存在的唯一方法
        /// </summary>
        public bool ContainsGroup(string Group)
        {
            // Searches the pairs, not groupNameS; ContainsGroupNameS checks the name list.
            return _data.Exists(item =>
            item.Group == Group
            );
        }
        /// <summary>
        /// 判断软件是否存在的唯一方法
        /// </summary>
        public bool ContainsSoft(string Soft)
        {
            return _data.Exists(item =>
            item.Soft == Soft
            );
        }
        /// <summary>
        /// 获取指定元素的索引
        /// </summary>
        public int IndexOf((string Group, string Soft) item)
        {
            // Tuple equality compares both strings by value, so Group and Soft must both match.
            return _data.IndexOf(item);
        }
        /// <summary>
        /// 获取组名的第一个索引
        /// </summary>
        public int FindGroup(string Group)
        {
            return _data.FindIndex(item => item.Group == Group);
        }
        /// <summary>
        /// 获得软件名的第一个索引
        /// </summary>
        public int FindSoft(string Soft)
        {
            return _data.FindIndex(item => item.Soft == Soft);
        }
        /// <summary>
        /// 通过软件名查找组名
        /// </summary>
        public string FindGroupFormSoft(string Soft)
        {
            if (Soft == null)
            {
                return null;
            }
            int index = _data.FindIndex(item => item.Soft == Soft);
            if (index == -1)
            {
                return null;
            }
            return _data[index].Group;
        }
        public IEnumerator<(string Group, string Soft)> GetEnumerator()
        {
            return _data.GetEnumerator();
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _data.GetEnumerator();
        }
        /// <summary>
        /// 添加数据,必须含有组名和软件,此随意添加,烂了与随意添加者有关
        /// 创建文件应该在开始时。
        /// </summary>
        public int Add(string Group, string Soft)
        {
            // Soft acts as the key. A pair with the same Soft is replaced in place and keeps its
            // index; otherwise the pair is appended. Example: [(A,x),(B,y)] with Add("C","x")
            // becomes [(C,x),(B,y)] and returns 0. isChanged is set even when the new pair equals
            // the old one.
            if (Soft == null || Group == null)
            {
                return -1;
            }
            int index = FindSoft(Soft);
            if (index >= 0)
            {
                _data[index] = (Group, Soft);
            }
            else
            {
                _data.Add((Group, Soft));
                index = Count - 1;
            }
            isChanged = true;
            return index;
        }
        /// <summary>
        /// 增加指定组
        /// </summary>
        public int AddGroup(int index, string Group)
        {
            if (index < 0 || index >= Count)
            {
                return -1;
            }
            // Returns -1 both for an out-of-range index and for an unchanged group, so callers
            // cannot tell the two apart.
            if (_data[index].Group == Group)
            {
                return -1;
            }
            _data[index] = (Group, _data[index].Soft);
            isChanged = true;
            return index;
        }
        public void Clear()
        {
            _data.Clear();
            isChanged = true;
        }
        public bool Remove((string Group, string Soft) item)
        {
            if (Count == 0)
            {
                return false;
            }
            // Removes only the first pair that equals item in both fields.
            bool success = _data.Remove(item);
            if (success)
            {
                isChanged = true;
            }
            return success;
        }
        public bool RemoveAt(int index)
        {
            if (index < 0 || index >= Count || Count == 0)
            {
                return false;
            }
            _data.RemoveAt(index);
            isChanged = true ;
            return true;
        }
        /// <summary>
        /// 添加到指定位置,如果满了则删除开始
        /// </summary>
        public bool Insert(int index, (string Group, string Soft) item)
        {
            if (index < 0 || index > Count)
            {
                return false;
            }
            // When the list is full, the oldest entry at index 0 is dropped first and index is
            // clamped to the new Count. The index still refers to positions before the removal:
            // with a full list of e0..e99, Insert(5, …) lands between e5 and e6. Soft uniqueness
            // is not checked here.
            if (Count >= this.MaxCount)
            {
                _data.RemoveAt(0);
                if (index > Count)
                    index = Count;
            }
            _data.Insert(index, item);
            isChanged = true ;

            return true;
        }
        public bool Up()
        {
            // currID follows the moved item, so repeated calls keep moving the same entry.
            // Example: with currID 2, entries 2 and 1 swap and currID becomes 1. Returns false at
            // the top or when currID is out of range.
            if (currID <= 0 || currID >= _data.Count)
                return false;
            (_data[currID], _data[currID - 1])
                = (_data[currID - 1], _data[currID]);
            currID--;
            isChanged = true;
            return true;
        }
        public bool Down()
        {
            // Returns false for the last item or when currID is out of range; otherwise swaps with
            // the next entry and increments currID.
            if (currID < 0 || currID >= _data.Count - 1)
                return false;
            (_data[currID], _data[currID + 1])
                = (_data[currID + 1], _data[currID]);
            currID++;
            isChanged = true;
            return true;
        }
        public bool RemoveRange(IntSelect sel)
        {
            // The selection is accepted only when Start is non-negative and Stop is below Count. A
            // single-item selection uses RemoveAt; otherwise sel.Count items are removed starting
            // at Start.
            if (sel.Start < 0 || sel.Stop >= Count || Count == 0)
            {
                return false;
            }
            if (sel.Count == 1)
            {
                _data.RemoveAt(sel.Start);
                isChanged = true;
            }
            else
            {
                _data.RemoveRange(sel.Start, sel.Count);
                isChanged = true ;
            }
            return true;
        }
        /// <summary>
        /// 返回所有匹配的软件值项,组名
        /// </summary>
        public ListGroupSoft FindAll(string Group)
        {
            // List.FindAll returns a new list, so changing the result does not touch _data.
            return _data.FindAll(item => item.Group == Group);
        }
        /// <summary>
        /// 获取指定位置的组
        /// </summary>
        public string GetGroup(int index)
        {
            if (index < 0 || index >= Count)
            {
                return null;
            }
            return _data[index].Group;
        }
        /// <summary>
        /// 获取指定位置的数据
        /// </summary>
        public string GetSoft(int index)
        {
            if (index < 0 || index >= Count)
            {
                return null;
            }
            return _data[index].Soft;
        }
        /// <summary>
        /// 返回所有数据的文本,如果为空,返回提示文本
        /// </summary>
        public string Text
        {
            get
            {
                // An empty groupNameS does not trigger the placeholder; only a null one does. The
                // placeholder text comes from Workdata.ML.GetText, with a built-in fallback
                // string.
                if (Count == 0 || groupNameS == null)
                {
                    return Workdata.ML.GetText(nameof(Workdata.ML.Mate_DataEmpty), ">>数据空!<<");
                }
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < _data.Count; i++)
                {                     
                    // Each row is Soft fitted to 30 columns, then "-- ", then Group fitted to 24
                    // columns. Rows are joined by CRLF with no trailing line break. A null Soft or
                    // Group becomes blanks, because FixedWidth accepts null.
                    sb.Append(GetSoft(i).FixedWidth(30) + "-- ");
                    sb.Append(GetGroup(i).FixedWidth(24));
                    if (i < _data.Count - 1)
                    {
                        sb.Append("\r\n");
                    }
                }
                return sb.ToString();
            }
        }
        private const string fileName = "dataMate.kyb";
        /// <summary>
        /// 成功写入或者未改变时返回真
        /// </summary>
        public bool Save()
        {
            // Returns true without writing when nothing changed. FileMode.Create truncates any
            // existing file.
            if (!isChanged)
            {
                return true;
            }
            string path = KyFile.Kyf.GetPath(fileName);
            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    using (BinaryWriter writer = new BinaryWriter(fs, Encoding.UTF8))
                    {
                        writer.Write(_data.Count);
                        foreach (var pair in _data)
                        {
                            var Group = pair.Group;
                            var Soft = pair.Soft;
                            // Null strings are written as empty ones, so after Read they come back
                            // as "" rather than null.
                            writer.Write(Group ?? string.Empty);
                            writer.Write(Soft ?? string.Empty);
                        }
                    }
                }
                isChanged = false;
                return true;
            }
            catch (Exception)
            {
                // Any exception returns false and leaves isChanged set, so a later Save writes
                // again.
                return false;
            }
        }
        /// <summary>
        /// 成功时返回真,文件不存在时返回假
        /// </summary>
        public bool Read()
        {
            string path = KyFile.Kyf.GetPath(fileName);
            // Clearing first means a missing file leaves the list empty and returns false, while
            // isChanged keeps its old value. groupNameS is not read or written here.
            _data.Clear();
            if (!File.Exists(path))
            {
                return false;
            }
            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    using (BinaryReader reader = new BinaryReader(fs, Encoding.UTF8))
                    {
                        int countData = reader.ReadInt32();
                        // A negative count from a damaged file makes the List constructor throw,
                        // which lands in the catch. Truncated data makes ReadString throw the same
                        // way.
                        _data = new List<(string, string)>(countData);
                        for (int i = 0; i < countData; i++)
                        {
                            string Group = reader.ReadString();
                            string Soft = reader.ReadString();
                            _data.Add((Group, Soft));
                        }
                    }
                }
                isChanged = false;
                return true;
            }
            catch (Exception)
            {
                // A partial read is discarded, so a failed Read always leaves the list empty.
                _data.Clear();
                return false;
            }
        }
        #region 组名保存

        /// <summary>
        /// 只存储组名
        /// </summary>
        public List<string> groupNameS = new List<string>();
        public int CountGruopName { get { return groupNameS.Count; } }
        /// <summary>
        /// 添加组名
        /// </summary>
        public bool PushGroupName(string groupName)
        {
            // Rejects null, empty and duplicate names. It sets IsChangeGroup rather than
            // isChanged, because group names are not part of Save.
            if (groupName == null || groupName == "")
            {
                return false;
            }
            if (groupNameS.Contains(groupName))
            {
                return false;
            }
            groupNameS.Add(groupName);
            IsChangeGroup = true;
            return true;
        }
        public string GetGroupName(int index)
        {
            if (index < 0 || index >= CountGruopName)
            {
                // An out-of-range index returns placeholder text, not null, so a null check cannot
                // detect a missing name.
                return Workdata.ML.GetText(nameof(Workdata.ML.Mate_NoTarget), ">>目标不存在!<<"); ;
            }
            return groupNameS[index];
        }
        public void ClearGroupName()
        {
            // Clears the names but leaves IsChangeGroup as it was.
            groupNameS.Clear();
        }
        public bool IsChangeGroup;
        public bool ContainsGroupNameS(string groupName)
        {
            if (groupName == null || groupName == string.Empty)
            {
                return false;
            }
            return groupNameS.Contains(groupName);
        }
        public ListMateRun GetRun()
        {
            ListMateRun runData = new ListMateRun();
            // Example: groupNameS ["Work","Game"] with pairs [(Game,a),(Other,b),(Work,c)] gives
            // [(1,a),(0,c)]. A pair whose group is not listed is skipped, and null Soft values are
            // dropped by ListMateRun.Add. The early return leaves IsChangeGroup untouched.
            if (groupNameS.Count == 0 || _data.Count == 0)
            {
                return runData; 
            }
            for (int i = 0; i < Count; i++)
            {
                string Group = GetGroup(i);
                if (Group == null)
                {
                    continue;
                }
                int index = groupNameS.IndexOf(Group);//如果没有,这里不会清理组名信息,这是规定,不再保持一致
                if (index == -1)
                {
                    continue;
                }
                runData.Add(index, _data[i].Soft);               
            }
            IsChangeGroup = false;
            return runData;
        }
        #endregion
        public int currID;
        public bool isChanged;
    }
    /// <summary>
    /// Each Group value is a position in groupNameS at the time GetRun built the list, so
    /// reordering or clearing groupNameS makes the stored indexes stale.
    /// </summary>
    public class ListMateRun : IEnumerable<(int Group, string Soft)>
    {
        public List<(int Group, string Soft)> _group = new List<(int Group, string Soft)>();
        public int Count { get { return _group.Count; } }
        /// <summary>
        /// Clear and RemoveAt set this flag; Add does not.
        /// </summary>
        public bool isChanged;
        public IEnumerator<(int Group, string Soft)> GetEnumerator()
        {
            return _group.GetEnumerator();
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _group.GetEnumerator();
        }
        /// <summary>
        /// 添加数据,必须含有组名和软件,此随意添加,烂了与随意添加者有关
        /// </summary>
        public void Add(int target, string Soft)
        {
            // Only -1 is rejected as a target; other negative values and duplicate Soft entries
            // are stored.
            if (Soft == null || target == -1)
            {
                return;
            }
            _group.Add((target, Soft));
        }
        public void Clear()
        {
            _group.Clear();
            isChanged = true;
        }
        public bool RemoveAt(int index)
        {
            if (index < 0 || index >= Count || Count == 0)
            {
                return false;
            }
            _group.RemoveAt(index);
            isChanged = true;
            return true;
        }
        public int FindSoft(string Soft)
        {
            return _group.FindIndex(item => item.Soft == Soft);
        }
        public int GetTarget(string soft)
        {
            // Returns the group index of the first entry with this Soft, or -1 when soft is null,
            // the list is empty or no entry matches.
            if (soft == null || Count == 0) return -1;
            int index = FindSoft(soft);
            if (index < 0)
            {
                return -1;
            }
            return _group[index].Group;
        }
    }
    
}
