/*
 * Hands out 16-bit addresses from two separate spaces, VP from VP_START and SP from SP_START, each
 * with its own forward-moving pointer; 0 is returned on failure. Allocate sends SP requests
 * straight to the SP pointer. A VP request whose boundId equals its controlId keeps the caller's
 * originalAddress; any other VP request goes to AllocateRegular, which first reuses an address
 * already mapped to the bound ID or control ID and otherwise scans upward past recorded ranges.
 * _regularAllocations maps both control IDs and bound IDs to one address, which is how controls
 * sharing a bound ID share storage. _allAllocatedRanges is the overlap list used by
 * AllocateRegular, MarkOccupied and AllocateContinuousBlock, so a region must be marked before the
 * allocations that have to avoid it.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// 地址分配器 - 统一管理VP（变量地址）和SP（系统参数地址）的分配
/// VP地址范围: 0x1000 - 0x7FFB (4096 - 32763)
/// SP地址范围: 0x8000 - 0xFFFF (32768 - 65535)
/// </summary>
public sealed class AddressAllocator
{
    // 地址空间常量
    private const ushort VP_START = 0x1000;   // VP起始: 4096
    private const ushort SP_START = 0x8000;   // SP起始: 32768
    private const ushort VP_MAX = 0x7FFB;     // VP上限: 32763
    private const ushort SP_MAX = 0xFFFF;     // SP上限: 65535

    // 当前分配指针
    private ushort _currentVp = VP_START;
    private ushort _currentSp = SP_START;

    // 特殊控件绑定变量映射（boundId -> AddressRange）
    private readonly Dictionary<long, AddressRange> _specialBindings = new Dictionary<long, AddressRange>();

    // 普通控件分配映射 (ControlId -> Address)
    private readonly Dictionary<long, ushort> _regularAllocations = new Dictionary<long, ushort>();

    // 已分配地址记录，用于防止重叠和支持新的分配策略
    private readonly List<AddressRange> _allAllocatedRanges = new List<AddressRange>();

    /// <summary>
    /// 分配VP地址
    /// </summary>
    /// <param name="boundId">绑定的变量ID，0表示不绑定</param>
    /// <param name="controlId">控件ID</param>
    /// <param name="length">需要分配的大小</param>
    /// <param name="originalAddress">原始地址，用于保持兼容性（如曲线/数据采集控件）</param>
    /// <param name="isSp">是否为SP（系统参数）地址</param>
    /// <param name="compact">是否使用紧凑分配（不进行2字节对齐）</param>
    /// <returns>分配的地址</returns>
    public ushort Allocate(long boundId, uint controlId, ushort length, ushort originalAddress, bool isSp = false, bool compact = false)
    {
        // 0 also serves as the failure result; it lies below both VP_START and SP_START, so the
        // pointers never produce it.
        if (length == 0) return 0;

        // 根据地址类型选择起始地址
        ushort currentAddress = isSp ? _currentSp : _currentVp;

        // 紧凑模式：不进行2字节对齐，允许地址连续之后的控件（曲线显示和数据采集控件使用）
        ushort addr = (compact || isSp) ? currentAddress : AlignAddress(currentAddress);

        // The SP path neither aligns nor checks _allAllocatedRanges; only the SP pointer keeps SP
        // blocks apart.
        if (isSp)
        {
            // SP地址范围检查（0x8000 - 0xFFFF）
            if (addr + length > SP_MAX)
                return 0; // 超出SP范围

            // 记录SP分配: controls with the same bound ID find this address again.
            _regularAllocations[controlId] = addr;
            // Because the bound ID is mapped here too, a later VP request with the same boundId
            // finds this SP address in AllocateRegular and returns it.
            if (boundId != 0)
                _regularAllocations[boundId] = addr;
            // No range is recorded: advancing the SP pointer marks the SP space in use. Example:
            // addr 0x8000 with length 4 moves the pointer to 0x8004.
            _currentSp = (ushort)(addr + length);
            return addr;
        }
        else
        {
            // 特殊控件：使用原始地址
            if (boundId >= 0 && boundId == controlId)
            {
                // This fixed range does not move _currentVp; later regular allocations step around
                // it through the overlap scan in AllocateRegular.
                _specialBindings[controlId] = new AddressRange(originalAddress, length);

                _allAllocatedRanges.Add(new AddressRange(originalAddress, length));

                return originalAddress;
            }
            else
            {
                // 普通控件：检查是否已分配（基于 ReferenceId 查找）
                return AllocateRegular(boundId, controlId, length, compact);
            }
        }
    }

    /// <summary>
    /// Lookup order is special binding by boundId, then any address already mapped to boundId, then
    /// the control's own earlier address; only if all three miss is new space taken.
    /// </summary>
    private ushort AllocateRegular(long boundId, uint controlId, ushort length, bool compact)
    {
        // 优先使用 ReferenceId (boundId) 进行查找，确保随机图标等共享地址
        if (boundId != 0)
        {
            if (_specialBindings.TryGetValue(boundId, out var specialRange))
            {
                _regularAllocations[controlId] = specialRange.Start;
                return specialRange.Start;
            }
            if (_regularAllocations.TryGetValue(boundId, out var existingAddr))
            {
                _regularAllocations[controlId] = existingAddr;
                return existingAddr;
            }
        }

        // 查找控件自己 ID 的分配
        if (_regularAllocations.TryGetValue(controlId, out var selfExistingAddr))
        {
            // 如果现在有了 boundId，也为其建立映射
            if (boundId != 0 && !_regularAllocations.ContainsKey(boundId))
            {
                _regularAllocations[boundId] = selfExistingAddr;
            }
            return selfExistingAddr;
        }

        // The scan starts at the VP pointer, so gaps below it are never reused here; only
        // AllocateContinuousBlock searches from VP_START.
        var addr = compact ? _currentVp : AlignAddress(_currentVp);

        // 查找可用地址（避开已被特殊控件占用的区域）
        bool conflict;
        // Example: addr 0x1000, length 8 and a recorded range 0x1004–0x100A overlap, so addr
        // becomes 0x100A and the whole list is checked again, because the new position may hit a
        // range listed earlier.
        do
        {
            conflict = false;
            var end = (ushort)(addr + length);
            foreach (var range in _allAllocatedRanges)
            {
                // Ranges are half-open: a block ending exactly at range.Start does not conflict.
                if (addr < range.End && end > range.Start)
                {
                    // 冲突！将addr移到该范围之后
                    addr = compact ? range.End : AlignAddress(range.End);
                    conflict = true;
                    break; // 回到do-while重新检查
                }
            }
        } while (conflict);

        // 防止地址超出VP范围（0x7FFB）
        if (addr + length > VP_MAX)
        {
            // On failure nothing is recorded and the VP pointer stays where it was.
            return 0; // 分配失败
        }

        _regularAllocations[controlId] = addr;
        if (boundId != 0)
        {
            _regularAllocations[boundId] = addr;
        }

        RecordRange(addr, length);
        // The next non-compact request rounds this end up to an even address.
        _currentVp = (ushort)(addr + length);

        return addr;
    }

    /// <summary>
    /// 标记一段地址为已占用，防止后续分配导致地址重叠
    /// </summary>
    /// <param name="start">起始地址</param>
    /// <param name="length">占用长度</param>
    public void MarkOccupied(ushort start, ushort length)
    {
        if (length == 0) return;
        
        // 虚构一个负数的 ID 以防冲突，且确保下次 Allocate 会顺着 _currentVp 继续
        long key = -1 * start - 10000;
        if (!_specialBindings.ContainsKey(key))
        {
            _specialBindings[key] = new AddressRange(start, length);
            RecordRange(start, length);
        }
    }

    /// <summary>
    /// 从VP起始地址寻找连续且足够大的空闲块
    /// </summary>
    /// <param name="totalSize">总大小（需要连续）</param>
    /// <returns>起始地址，如果没有可用空间返回0</returns>
    public ushort AllocateContinuousBlock(ushort totalSize)
    {
        if (totalSize == 0) return 0;

        // 对已分配的范围按起始地址排序
        _allAllocatedRanges.Sort((a, b) => a.Start.CompareTo(b.Start));

        // 从VP起始地址开始查找
        ushort currentPos = VP_START;

        // First-fit search. Example: ranges 0x1000–0x1010 and 0x1020–0x1030 with totalSize 16:
        // after the first range currentPos is 0x1010, the gap up to 0x1020 is 16 bytes, and 0x1010
        // is returned.
        foreach (var range in _allAllocatedRanges)
        {
            // 如果这个范围在VP区域
            if (range.Start >= VP_START && range.Start < VP_MAX)
            {
                // 检查currentPos到range.Start之间是否有足够的空间
                if (range.Start > currentPos && range.Start - currentPos >= totalSize)
                {
                    // A block placed in a gap is recorded but leaves _currentVp unchanged, since
                    // space above the pointer is untouched.
                    RecordRange(currentPos, totalSize);

                    return currentPos;
                }
                else if (range.End > currentPos)
                {
                    // Only ranges ending past currentPos move it, so a range nested inside an
                    // earlier one cannot pull the position back.
                    currentPos = AlignAddress(range.End);
                }
            }
        }

        // 遍历完已分配范围后，检查剩余空间
        var finalStart = Math.Max(currentPos, _currentVp);
        // The tail block never starts below the VP pointer, so it cannot overlap regular
        // allocations, which are not required to be in gaps.
        finalStart = AlignAddress(finalStart); // 确保2字节对齐

        if (finalStart + totalSize <= VP_MAX)
        {
            RecordRange(finalStart, totalSize);

            _currentVp = (ushort)(finalStart + totalSize);
            return finalStart;
        }

        return 0;  // 无足够空间
    }

    private void RecordRange(ushort start, ushort length)
    {
         _allAllocatedRanges.Add(new AddressRange(start, length));
    }

    /// <summary>
    /// Rounds odd addresses up: 0x1003 becomes 0x1004.
    /// </summary>
    private ushort AlignAddress(ushort address)
        => (ushort)((address % 2 == 0) ? address : (address + 1));

    // ========================================
    // 内部辅助类型
    // ========================================

    /// <summary>
    /// 地址范围记录
    /// </summary>
    private record AddressRange(ushort Start, ushort Length)
    {
        /// <summary>
        /// One past the last address of the range.
        /// </summary>
        public ushort End => (ushort)(Start + Length);
    }
}
