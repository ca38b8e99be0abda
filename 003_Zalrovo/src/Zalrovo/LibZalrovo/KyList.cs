/*
 * Wraps a List<T> behind IList<T> and adds three things: a capacity limit (MaxCount), a change
 * flag (IsChanged) that each successful mutation sets, and a selection range (sel) that RemoveSel
 * deletes in one step. Mutators return a bool instead of throwing, and the explicit interface
 * members forward to them and drop that result.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Zalrovo.LibZalrovo
{
    /// <summary>
    /// 数据存储类
    /// </summary>
    public class KyList<T> : IList<T>
    {
        /// <summary>
        /// Set by each successful add, insert, overwrite or removal. In the shown code only Clear
        /// resets it to false; otherwise it stays true until a caller sets it.
        /// </summary>
        public bool IsChanged { get; set; }

        /// <summary>
        /// Checked only by Add and Insert. Overwriting through the indexer or Add(index, item)
        /// never grows the list, so the limit is not checked there.
        /// </summary>
        public int MaxCount { get; set; } 

        public int Count => _innerList.Count;
        private readonly List<T> _innerList = new List<T>();

        /// <summary>
        /// A Start of -1 means nothing is selected, and both RemoveSel and Clear reset it to -1.
        /// The field is readonly, so outside code changes it through SelectSet, which copies Start
        /// and Stop instead of the reference.
        /// </summary>
        public readonly IntSelect sel = new IntSelect();

        public void SelectSet(IntSelect _sel)
        {
            sel.Start = _sel.Start;
            sel.Stop = _sel.Stop;
        }

        public KyList(int maxCount = int.MaxValue)
        {
            this.MaxCount = maxCount;
        }

        // 只读属性
        public bool IsReadOnly => false;

        // 枚举器
        public IEnumerator<T> GetEnumerator() => _innerList.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        // 索引器
        public T this[int index]
        {
            get => _innerList[index];
            set
            {
                // 值相同则不修改
                if (EqualityComparer<T>.Default.Equals(_innerList[index], value)) return;

                // The flag is raised only when the stored value actually changes, so writing the
                // same value again leaves IsChanged as it was.
                IsChanged = true;
                _innerList[index] = value;
            }
        }

        // 添加
        public bool Add(T item)
        {
            if (Count >= MaxCount) return false;

            _innerList.Add(item);
            IsChanged = true; // 标记数据已改变
            return true;
        }

        public bool Add(int index, T item)
        {
            // Example with [5, 7]: Add(5, 9) or Add(-1, 9) appends to give [5, 7, 9], unless
            // MaxCount is reached. Add(1, 8) overwrites to give [5, 8], and Add(1, 7) returns
            // false.
            if (index < 0 || index >= Count) return Add(item); // 索引越界，直接添加
            if (EqualityComparer<T>.Default.Equals(_innerList[index], item)) return false; // 值相同，无需修改
            this[index] = item; // 覆盖指定位置的元素
            return true;
        }

        public bool Insert(int index, T item)
        {
            if (Count >= MaxCount) return false;
            // An index equal to Count is accepted and appends at the end. Anything beyond that
            // fails with false instead of throwing.
            if (index < 0 || index > Count) return false;

            _innerList.Insert(index, item);
            IsChanged = true;
            return true;
        }

        public int IndexOf(T item) => _innerList.IndexOf(item);

        public bool Contains(T item) => _innerList.Contains(item);

        public void CopyTo(T[] array, int arrayIndex) => _innerList.CopyTo(array, arrayIndex);

        // 移除
        public bool Remove(T item)
        {
            if (_innerList.Remove(item))
            {
                IsChanged = true;
                return true;
            }
            return false;
        }

        public bool RemoveAt(int index)
        {
            if (index < 0 || index >= Count) return false;

            _innerList.RemoveAt(index);
            IsChanged = true;
            return true;
        }

        /// <summary>移除选中的点位</summary>
        public bool RemoveSel()
        {
            // A Start of -1 means there is no selection: a warning sound plays and nothing is
            // removed.
            if (sel.Start == -1) { global::LibZalrovo.KySound.Ng(); return false; }
            // A single-point selection removes just that index. Start is reset only if the removal
            // succeeded, so an out-of-range single point keeps its selection.
            if (sel.Start == sel.Stop)
            {
                bool _sty = RemoveAt(sel.Start);
                if (_sty) sel.Start = -1;
                return _sty;
            }
            // The range case checks Start against 0 and Stop against Count. The number of items
            // removed comes from sel.Count.
            if (sel.Start < 0 || sel.Stop >= Count) { global::LibZalrovo.KySound.Ng(); return false; }
            _innerList.RemoveRange(sel.Start,sel.Count);
            sel.Start = -1;
            IsChanged = true;
            return true;
        }


        // 清空
        public void Clear()
        {
            // Clearing an already empty list returns early and leaves IsChanged and the selection
            // untouched.
            if (Count == 0) return;
            _innerList.Clear();
            IsChanged = false;
            sel.Start = -1;
        }

        // 显式实现接口的非泛型方法（避免冲突）
        void ICollection<T>.Add(T item) => Add(item);
        /// <summary>
        /// Interface callers lose the bool result, so a full list or a bad index fails silently
        /// instead of throwing.
        /// </summary>
        void IList<T>.Insert(int index, T item) => Insert(index, item);
        void IList<T>.RemoveAt(int index) => RemoveAt(index);
    }
}
