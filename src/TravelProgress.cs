/*
 * Tracks whether a walk toward a target has stopped closing distance or has run past a time budget
 * that grows with the starting distance.
 */
using System;

namespace ZalvaTor;

internal sealed class TravelProgress
{
    string _target = ""; float _best, _idle, _elapsed, _budget;
    // Discard the previous walk's accounting.
    internal void Reset() { _target = ""; _idle = _elapsed = 0f; }

    internal bool Stalled(string target,float distance,float dt)
    {
        // A new target restarts the accounting, for example a start 500 away gives a budget of
        // 90+300/1.5=290 seconds.
        if(target!=_target){ _target=target; _best=distance; _idle=_elapsed=0; _budget=90f+Math.Max(0f,distance-200f)/1.5f; }
        _elapsed+=Math.Max(0f,dt);
        if(distance < _best-.4f){ _best=distance; _idle=0; } else _idle+=Math.Max(0f,dt);
        return _idle >= 20f || _elapsed >= _budget;
    }
}
