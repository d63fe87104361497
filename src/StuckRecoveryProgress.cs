using System;

namespace ZalvaTor;

// Progress is measured by the actor's own position while it is trying to move.
internal sealed class StuckRecoveryProgress
{
    const float NoProgressLimit = 12f;
    bool _tracking;
    float _x,_y,_z,_seconds;

    internal void Reset() { _tracking=false; _seconds=0f; }

    internal bool Observe(bool trying,float x,float y,float z,float dt)
    {
        if(!trying) { Reset(); return false; }
        // Moving more than 0.5 m from the anchor (0.25 squared) sets a new anchor and restarts the
        // timer.
        if(!_tracking || (x-_x)*(x-_x)+(y-_y)*(y-_y)+(z-_z)*(z-_z)>.25f){ _tracking=true; _x=x; _y=y; _z=z; _seconds=0f; }
        // Each frame adds at most 0.5 s, so one long frame cannot trip the 12 s limit alone.
        // Negative steps add nothing.
        _seconds += Math.Max(0f,Math.Min(dt,.5f));
        return _seconds>=NoProgressLimit;
    }
}
