/*
 * Keeps an ordered list of strings capped at MaxCount, tracking edits in isChanged and a selected
 * position in currID for Up and Down. Set and Get convert the whole list from and to a byte array
 * using helper extensions. Adds that would go past the cap drop items from the front, while Insert
 * and InsertRange drop them from the end. Most adding paths skip null or empty strings.
 */
using Zalrovo.LibZalrovo;
using Zalrovo.Workdata;
using LibZalrovo;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Zalrovo.LibSys;

/// <summary>
/// 字符串列表数据管理类，用于存储和管理多个字符串
/// </summary>
public class ListString : IEnumerable<string>
{
    private readonly List<string> _data = [];
    /// <summary>
    /// Assigning MaxCount directly does not trim existing items; SetMaxCount does.
    /// </summary>
    public int MaxCount { get; set; } = 50;
    
    /// <summary>
    /// Every mutating method sets this flag, but only the constructor, Init and Set clear it.
    /// </summary>
    public bool isChanged = false;      //是否已改变
    
    /// <summary>
    /// A value of -1 means nothing is selected; RemoveRange resets it to -1.
    /// </summary>
    public int currID = -1;             //当前选中的列表项（用于处理上下移位置）
    
    public ListString() { }
    
    public ListString(int maxCount)
    {
        MaxCount = maxCount;
        isChanged = false;
    }

    public int Count => _data.Count;

    /// <summary>
    /// The empty placeholders bypass Add's filter, so Count becomes max. The indexer setter cannot
    /// overwrite them with empty text.
    /// </summary>
    public void Init(int max)
    {
        MaxCount = max;
        isChanged = false;
        _data.Clear();
        for (int i = 0; i < max; i++)
            _data.Add("");
    }

    /// <summary>
    /// The loop advances by the value GetX returns at each offset. Because each entry goes through
    /// Add, empty entries are dropped and entries past MaxCount push out the oldest ones. The flag
    /// is cleared afterwards because Add sets it.
    /// </summary>
    public void Set(byte[] dat)
    {
        _data.Clear();
        if (dat is null) return;

        for (int i = 0; i < dat.Length; i += dat.GetX(i))
            Add(dat.UTF8X(i));
        isChanged = false;
    }

    public byte[] Get()
    {
        // A single empty entry is written as one zero byte, an empty field.
        if (Count == 1 && _data[0].Length == 0) return [0];
        var utf8 = new UTF8Encoding(false);
        byte[] result;
        // An empty list gives an empty array, unlike the single zero byte returned for one empty
        // entry.
        if (_data is null || _data.Count == 0) result = [];
        else
        {
            // The first pass sizes the buffer from each string's UTF-8 byte count plus WidthX of
            // that count. The second pass then copies each string's UTF8X bytes back to back. Null
            // entries are skipped in both passes.
            int len = 0;
            foreach (var str in _data)
            {
                if (str is not null)
                {
                    var ld = utf8.GetByteCount(str);
                    len += ld + ld.WidthX();
                }
            }

            int i = 0;
            result = new byte[len];
            foreach (var str in _data)
            {
                if (str is not null)
                {
                    var dat = str.UTF8X();
                    Array.Copy(dat, 0, result, i, dat.Length);
                    i += dat.Length;
                }
            }
        }
        return result;
    }

    public string this[int index]
    {
        get => index >= 0 && index < _data.Count ? _data[index] : null;
        set
        {
            if (index >= 0 && index < _data.Count && value is not null)
            {
                // Empty values are ignored silently, and out-of-range indexes are ignored as well.
                if (string.IsNullOrEmpty(value)) return;
                _data[index] = value;
                isChanged = true;
            }
        }
    }

    public IEnumerator<string> GetEnumerator() => _data.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => _data.GetEnumerator();

    /// <summary>
    /// Trimming removes items from the end, so the earliest items are kept. It does not set
    /// isChanged.
    /// </summary>
    public void SetMaxCount(int count)
    {
        MaxCount = count;
        while (_data.Count > MaxCount)
            _data.RemoveAt(_data.Count - 1);
    }
    
    /// <summary>
    /// Returns the new item's index, or -1 for empty text. With MaxCount 3 and [a,b,c], Add("d")
    /// removes a and returns 2 for [b,c,d].
    /// </summary>
    public int Add(string Data)
    {
        if (string.IsNullOrEmpty(Data)) return -1;
        
        if (_data.Count >= MaxCount) RemoveAt(0);
        _data.Add(Data);
        isChanged = true;
        return Count - 1;
    }
    
    /// <summary>
    /// An in-range index replaces that item without filtering empty text and returns -1 if the
    /// value is unchanged. An out-of-range index falls back to appending.
    /// </summary>
    public int Add(int index, string Data)
    {
        if (index < 0 || index >= Count) return Add(Data);
        if (_data[index] == Data) return -1;
        _data[index] = Data;
        isChanged = true;
        return index;
    }
    
    /// <summary>
    /// With MaxCount 5, 4 stored items and 3 valid new items, needRemove is 2, so the first two are
    /// removed and the result holds 5.
    /// </summary>
    public bool Add(List<string> items)
    {
        if (items is null || items.Count == 0) return false;
    
        var valid = items.Where(x => !string.IsNullOrEmpty(x)).ToList();
        if (valid.Count == 0) return false;
    
        //确保不超过 MaxCount，只保留末尾
        if (valid.Count > MaxCount) valid = valid.Skip(valid.Count - MaxCount).ToList();
        int needRemove = _data.Count + valid.Count - MaxCount;
        if (needRemove > 0) _data.RemoveRange(0, Math.Min(needRemove, _data.Count));
        foreach (var item in valid) _data.Add(item);
        isChanged = true;
        return true;
    }
    
    public bool RemoveAt(int index)
    {
        if (index < 0 || index >= _data.Count) return false;
        _data.RemoveAt(index);
        isChanged = true;
        return true;
    }
    
    public bool Clear()
    {
        if (_data.Count <= 0) return false;
        _data.Clear();
        isChanged = true;
        return true;
    }
    
    /// <summary>
    /// Here index may equal Count, which appends. With MaxCount 3 and [a,b,c], Insert(3,"d") drops
    /// c, clamps index to 2 and gives [a,b,d].
    /// </summary>
    public bool Insert(int index, string Data)
    {
        if (index < 0 || index > _data.Count || string.IsNullOrEmpty(Data)) return false;
        if (_data.Count >= MaxCount) _data.RemoveAt(_data.Count - 1);
        // The drop may have shortened the list below index.
        if (index > _data.Count) index = _data.Count;
        _data.Insert(index, Data);
        isChanged = true;
        return true;
    }
    
    /// <summary>
    /// The selection moves with the item, so repeated calls keep lifting the same entry.
    /// </summary>
    public bool Up()
    {
        if (currID <= 0 || currID >= _data.Count) return false;
        (_data[currID], _data[currID - 1]) = (_data[currID - 1], _data[currID]);
        currID--;
        isChanged = true;
        return true;
    }
    
    public bool Down()
    {
        if (currID < 0 || currID >= _data.Count - 1) return false;
        (_data[currID], _data[currID + 1]) = (_data[currID + 1], _data[currID]);
        currID++;
        isChanged = true;
        return true;
    }

    public string Get(int index)
    {
        if (index < 0 || index >= _data.Count) return null;
        return _data[index];
    }

    // 获取范围内的数据
    public List<string> GetRange(IntSelect sel)
    {
        // A range is valid only if Start is at least 0, Stop is below Count and Start is not after
        // Stop. sel.Count items are then taken from Start.
        if (sel.Start < 0 || sel.Stop >= _data.Count || sel.Start > sel.Stop)
            return [];
        return _data.GetRange(sel.Start, sel.Count);
    }

    // 删除范围内的数据
    public bool RemoveRange(IntSelect sel)
    {
        if (sel.Start < 0 || sel.Stop >= _data.Count || sel.Start > sel.Stop)
            return false;
        _data.RemoveRange(sel.Start, sel.Count);
        currID = -1;
        isChanged = true;
        return true;
    }

    // 剪切范围内的数据：删除后返回被删除的数据（按原顺序）
    public List<string> CutRange(IntSelect sel)
    {
        // An invalid range returns null here rather than an empty list, and currID is left
        // unchanged.
        if (sel.Start < 0 || sel.Stop >= _data.Count || sel.Start > sel.Stop)
            return null;

        // 先取出要删除的数据
        var cut = _data.GetRange(sel.Start, sel.Count);
        _data.RemoveRange(sel.Start, sel.Count);
        isChanged = true;

        return cut; 
    }

    // 从指定位置插入数据表
    public bool InsertRange(int index, List<string> items)
    {
        // If the list is full, items are trimmed from its end before inserting. With MaxCount 5,
        // [a,b,c,d] and [x,y] inserted at 1, d is removed and the result is [a,x,y,b,c]. If
        // trimming leaves the list shorter than index, the items are appended instead.
        if (items is null || items.Count == 0) return false;

        // 修正非法索引（支持 -1 或 >= Count 表示末尾插入）
        if (index < 0 || index > _data.Count) index = _data.Count; 
        var valid = items.Where(x => !string.IsNullOrEmpty(x)).ToList(); // 过滤空字符串
        if (valid.Count == 0) return false;
        //确保不超过 MaxCount，只保留末尾
        if (valid.Count > MaxCount) valid = valid.Skip(valid.Count - MaxCount).ToList();

        // 确保不会超过 MaxCount（预先删除末尾多余元素）
        int needRemoveFromEnd = _data.Count + valid.Count - MaxCount;
        if (needRemoveFromEnd > 0)
        {
            int removeStart = Math.Max(0, _data.Count - needRemoveFromEnd);
            _data.RemoveRange(removeStart, _data.Count - removeStart);
        }

        // 插入数据
        if (index >= Count)
            _data.AddRange(valid);
        else
            _data.InsertRange(index, valid);

        isChanged = true;
        return true;
    }

}
