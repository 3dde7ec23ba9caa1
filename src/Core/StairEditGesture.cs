/*
 * Records a drag across a 2x2 grid as an ordered list of steps, where each step is a bitmask of
 * cells (bit = column + 2*row). Begin fixes the gesture mode. Visit adds steps or backtracks.
 * After each accepted change, Encode rebuilds Mask, the set of touched cells, and Code, which
 * gives each cell 3 bits holding its 1-based step number. Load decodes a Code back into steps.
 */
using System;
using System.Collections.Generic;

namespace PeakFortnite.Core;

public sealed class StairEditGesture
{
    private readonly List<int> _steps = new();
    private int _wideAxis;
    public int Mask { get; private set; }
    public int Code { get; private set; }
    public int Count => _steps.Count;
    public int Step(int index) => _steps[index];

    public void Clear() { _steps.Clear(); _wideAxis = 0; Mask = Code = 0; }
    public bool Begin(float u, float v)
    {
        Clear();
        if (!Valid(u, v)) return false;
        bool middleU = Math.Abs(u - .5f) <= .075f, middleV = Math.Abs(v - .5f) <= .075f;
        // A start within .075 of the centre line on exactly one axis selects a wide mode. In that
        // mode each step covers a whole half, either 3 or 12 (split by v) or 5 or 10 (split by u).
        // Any other start is single-cell mode.
        _wideAxis = middleU && !middleV ? 1 : middleV && !middleU ? 2 : 0;
        return Visit(u, v);
    }
    public bool Visit(float u, float v)
    {
        if (!Valid(u, v)) return false;
        int a = u >= .5f ? 1 : 0;
        int b = v >= .5f ? 1 : 0;
        int step = _wideAxis == 1 ? (b == 0 ? 3 : 12) : _wideAxis == 2 ? (a == 0 ? 5 : 10) : 1 << (a + b * 2);
        // Staying on the current step is not a change. Returning to an earlier step truncates
        // everything after it, so dragging back undoes.
        if (_steps.Count > 0 && _steps[_steps.Count - 1] == step) return false;
        int index = _steps.IndexOf(step);
        if (index >= 0) _steps.RemoveRange(index + 1, _steps.Count - index - 1);
        else
        {
            if (_wideAxis == 0 && _steps.Count > 0)
            {
                int from = Cell(_steps[_steps.Count - 1]), to = a + b * 2;
                // In single-cell mode each new cell must be orthogonally adjacent to the last one.
                // For example, cell 0 to cell 3 has distance 1+1=2 and is rejected.
                if (Math.Abs(from % 2 - to % 2) + Math.Abs(from / 2 - to / 2) != 1) return false;
            }
            // At most four single-cell steps, or two wide steps.
            if (_steps.Count >= (_wideAxis == 0 ? 4 : 2)) return false;
            _steps.Add(step);
        }
        Encode();
        return true;
    }
    public void Load(int code)
    {
        Clear();
        if (code <= 0 || code > 4095) return;
        int maximum = 0;
        // Takes the highest step number in the four 3-bit fields. For example, code 17 holds step
        // 1 in cell 0 and step 2 in cell 1, so the maximum is 2.
        for (int i = 0; i < 4; i++) maximum = Math.Max(maximum, (code >> (i * 3)) & 7);
        if (maximum > 4) return;
        for (int step = 1; step <= maximum; step++)
        {
            int mask = 0;
            for (int i = 0; i < 4; i++) if (((code >> (i * 3)) & 7) == step) mask |= 1 << i;
            // Step numbers must run from 1 to the maximum with no gap, or the whole code is
            // dropped. Adjacency is not checked here.
            if (mask == 0) { Clear(); return; }
            _steps.Add(mask);
        }
        Encode();
    }
    private void Encode()
    {
        Mask = Code = 0;
        for (int s = 0; s < _steps.Count; s++)
            for (int c = 0; c < 4; c++) if ((_steps[s] & (1 << c)) != 0) { Mask |= 1 << c; Code |= (s + 1) << (c * 3); }
    }
    /// <summary>
    /// Returns -1 for masks that aren't a single bit. It is only used in single-cell mode, where
    /// every step is a single bit.
    /// </summary>
    private static int Cell(int mask) { for (int i = 0; i < 4; i++) if (mask == 1 << i) return i; return -1; }
    private static bool Valid(float u, float v) => !float.IsNaN(u) && !float.IsNaN(v) && u >= 0f && v >= 0f && u <= 1f && v <= 1f;
}
