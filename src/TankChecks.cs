using System;
using System.Collections.Generic;
using System.Reflection;
using MoonSharp.Interpreter;
using UnityEngine;

namespace PayloadSpeedPack 
{

internal static class TankChecks
{
    // the physics layers the checks look at: 0, 12, 17 and 21
    const int MASK = 2232321;

    static readonly List<Rigidbody> tankBodies = new List<Rigidbody>();
    static readonly RaycastHit[] hitBuffer = new RaycastHit[32];
    static readonly Collider[] colliderBuffer = new Collider[64];
    static readonly Dictionary<System.Type, FieldInfo> valueFields = new Dictionary<System.Type, FieldInfo>();

    // ---- reading the arguments the Lua passes in ----
    static double Num(CallbackArguments a, int i)
    {
        var v = a[i];
        // Missing or non-number arguments read as 0.
        return v != null && v.Type == DataType.Number ? v.Number : 0;
    }
    static bool Bool(CallbackArguments a, int i)
    {
        var v = a[i];
        return v != null && v.CastToBool();
    }
    // the game hands a Rigidbody to Lua wrapped in a proxy; take the underlying body back out
    static Rigidbody Body(DynValue v)
    {
        if (v == null || v.Type != DataType.UserData || v.UserData == null) return null;
        object o = v.UserData.Object;
        if (o == null) return null;
        var rb = o as Rigidbody;
        // ReferenceEquals keeps a destroyed Rigidbody from falling through to the proxy checks.
        if (!ReferenceEquals(rb, null)) return rb;
        var proxy = o as Lua.Proxy.RigidbodyProxy;
        if (proxy != null) return proxy._value;
        var ty = o.GetType();
        FieldInfo f;
        if (!valueFields.TryGetValue(ty, out f))
        {
            f = ty.GetField("_value", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            // A null is cached too, so a type without _value is only looked up once.
            valueFields[ty] = f;
        }
        return f != null ? f.GetValue(o) as Rigidbody : null;
    }
    static bool SameBody(Rigidbody a, Rigidbody b)
    {
        if (ReferenceEquals(a, null) || ReferenceEquals(b, null)) return false;
        if (ReferenceEquals(a, b)) return true;
        // The ReferenceEquals checks above only catch a true C# null.
        if (a == null || b == null) return false;
        // Unity's == also treats destroyed bodies as null, so a destroyed body never matches.
        // Otherwise two bodies within 0.02 of each other count as the same (0.02² = 0.0004).
        return (a.position - b.position).sqrMagnitude < 0.0004f;
    }
    static bool IsTank(Rigidbody rb)
    {
        if (ReferenceEquals(rb, null)) return false;
        for (int i = 0; i < tankBodies.Count; i++)
            if (SameBody(rb, tankBodies[i])) return true;
        return false;
    }

    // ---- geometry ----
    // does a circle at (cx, cz) of radius r touch the box, seen from above?
    static bool BoxCircle(double ax, double az, double ahx, double ahz, double ayaw,
                          double cx, double cz, double r)
    {
        double ang = ayaw * Math.PI / 180.0;
        double dx = cx - ax, dz = cz - az;
        // Rotate the offset into the box's own axes, so the box can be treated as axis-aligned.
        double lx =  dx * Math.Cos(ang) - dz * Math.Sin(ang);
        double lz =  dx * Math.Sin(ang) + dz * Math.Cos(ang);
        // Clamp to the box to get its closest point to the circle's centre.
        double nx = Math.Max(-ahx, Math.Min(ahx, lx));
        double nz = Math.Max(-ahz, Math.Min(ahz, lz));
        return (lx - nx) * (lx - nx) + (lz - nz) * (lz - nz) < r * r;
    }
    // the ground under a point, taking the highest surface we care about
    static bool Ground(double x, double top, double z, bool onCart, double cartY, out double y)
    {
        y = 0;
        var ray = new Ray(new Vector3((float)x, (float)top, (float)z), Vector3.down);
        RaycastHit hit;
        // The nearest hit is usually the one wanted, so the full list of hits is only gathered
        // when that hit is rejected.
        if (!Physics.Raycast(ray, out hit, 10f, MASK)) return false;
        double h = hit.point.y;
        // something on, or above, the cart deck is the cart being in the way, not the ground;
        // skip it, and any tank, so we still find the ground underneath
        if (!(onCart && h > cartY + 0.25) && !IsTank(hit.rigidbody))
        { y = h; return true; }
        RaycastHit[] buf = hitBuffer;
        int n = Physics.RaycastNonAlloc(ray, hitBuffer, 10f, MASK);
        // A full buffer may mean hits were cut off, so redo the cast with the allocating call to
        // see every hit.
        if (n >= hitBuffer.Length) { buf = Physics.RaycastAll(ray, 10f, MASK); n = buf.Length; }
        bool found = false;
        for (int i = 0; i < n; i++)
        {
            if (IsTank(buf[i].rigidbody)) continue;
            double hy = buf[i].point.y;
            if (onCart && hy > cartY + 0.25) continue;
            // Of the hits that remain, keep the highest one.
            if (!found || hy > y) { y = hy; found = true; }
        }
        return found;
    }

    // is anything in the way of the tank box?
    static bool BoxBlocked(Vector3 center, Vector3 half, Quaternion rot, Rigidbody self,
                           bool ignoreCart, double cartX, double cartZ)
    {
        Collider[] arr = colliderBuffer;
        int n = Physics.OverlapBoxNonAlloc(center, half, colliderBuffer, rot, MASK);
        // As in Ground: a full buffer may have dropped colliders, so fall back to the allocating
        // overlap.
        if (n >= colliderBuffer.Length) { arr = Physics.OverlapBox(center, half, rot, MASK); n = arr.Length; }
        for (int i = 0; i < n; i++)
        {
            Collider c = arr[i];
            if (c == null || c.isTrigger) continue;
            if (!ReferenceEquals(self, null) && SameBody(c.attachedRigidbody, self)) continue;
            // colliders close to the cart's centre, seen from above, are left out
            if (ignoreCart)
            {
                Vector3 bc = c.bounds.center;
                double ddx = bc.x - cartX, ddz = bc.z - cartZ;
                // 2.5 is a squared distance, so colliders centred within about 1.58 of the cart
                // are left out.
                if (ddx * ddx + ddz * ddz < 2.5) continue;
            }
            return true;
        }
        return false;
    }

    // ---- the three Lua callbacks ----
    // the Lua hands over the tanks' bodies; the ground rays look past them
    public static DynValue TankBodies(ScriptExecutionContext ctx, CallbackArguments args)
    {
        // Each call replaces the whole list. It returns how many bodies were recognised.
        tankBodies.Clear();
        for (int i = 0; i < args.Count; i++)
        {
            Rigidbody rb = Body(args[i]);
            if (!ReferenceEquals(rb, null)) tankBodies.Add(rb);
        }
        return DynValue.NewNumber(tankBodies.Count);
    }

    // (originX, originZ, yaw, rayTop, halfWidth, halfLength, boxTop, lift, slopeMax, tolerance,
    //  self, hasCart, cartX, cartY, cartZ, cartYaw, ignoreCart)
    // -> 0, groundHeight, pitch, roll, inTheWay      or 1 no ground / 2 too steep / 3 uneven under the middle
    public static DynValue TankSpot(ScriptExecutionContext ctx, CallbackArguments a)
    {
        double ox = Num(a, 0), oz = Num(a, 1), yaw = Num(a, 2), top = Num(a, 3);
        double hx = Num(a, 4), hz = Num(a, 5), boxTop = Num(a, 6), lift = Num(a, 7);
        double smax = Num(a, 8), tolerance = Num(a, 9);
        Rigidbody self = Body(a[10]);
        bool hasCart = Bool(a, 11);
        double cartX = Num(a, 12), cartY = Num(a, 13), cartZ = Num(a, 14), cartYaw = Num(a, 15);
        bool ignoreCart = Bool(a, 16);

        double rad = yaw * Math.PI / 180.0;
        double sn = Math.Sin(rad), c = Math.Cos(rad);
        double fx = sn, fz = c;         // the forward direction
        double rx = c, rz = -sn;        // and the right

        // five downward rays: the centre, and 0.8 of the way out to the front, back and each side
        double yc, yf, yb, yl, yr;
        // Stops at the first ray with no ground, so the later heights are left unset.
        if (!GroundAt(ox, oz, fx, fz, rx, rz,  0,      0,      top, hasCart, cartX, cartY, cartZ, cartYaw, out yc)
         || !GroundAt(ox, oz, fx, fz, rx, rz,  0,      hz*0.8, top, hasCart, cartX, cartY, cartZ, cartYaw, out yf)
         || !GroundAt(ox, oz, fx, fz, rx, rz,  0,     -hz*0.8, top, hasCart, cartX, cartY, cartZ, cartYaw, out yb)
         || !GroundAt(ox, oz, fx, fz, rx, rz, -hx*0.8, 0,      top, hasCart, cartX, cartY, cartZ, cartYaw, out yl)
         || !GroundAt(ox, oz, fx, fz, rx, rz,  hx*0.8, 0,      top, hasCart, cartX, cartY, cartZ, cartYaw, out yr))
            return DynValue.NewNumber(1);
        // The allowed height gap is tan(slopeMax) times the distance between the two sample points
        // (2 × 0.8 × half). For example, slopeMax 30 and halfLength 1 allow about 0.92. Side to
        // side gets an extra 0.3 of slack.
        if (Math.Abs(yf - yb) > Math.Tan(smax * Math.PI / 180.0) * hz * 2 * 0.8
         || Math.Abs(yl - yr) > Math.Tan(smax * Math.PI / 180.0) * hx * 2 * 0.8 + 0.3)
            return DynValue.NewNumber(2);  // too steep
        double terrainY = (yf + yb + yl + yr) / 4.0;
        if (Math.Abs(yc - terrainY) > tolerance) return DynValue.NewNumber(3);

        // 1.6 × half is the spacing between the opposite sample points. Ground higher at the front
        // than the back gives a negative pitch.
        double pitch = -Math.Atan((yf - yb) / (hz * 1.6)) * 180.0 / Math.PI;
        double roll  =  Math.Atan((yr - yl) / (hx * 1.6)) * 180.0 / Math.PI;
        double height = boxTop - lift;
        // With height = boxTop − lift, the box runs from lift to boxTop above the averaged ground.
        // For example, lift 0.2 and boxTop 2 give a box from 0.2 to 2.0 with half-height 0.9.
        Vector3 center = new Vector3((float)ox, (float)(terrainY + lift + height / 2.0), (float)oz);
        // The box is 0.1 wider on each side and 0.15 longer at each end than the tank's
        // half-extents.
        Vector3 half = new Vector3((float)(hx + 0.1), (float)(height / 2.0), (float)(hz + 0.15));
        Quaternion rot = Quaternion.Euler((float)pitch, (float)yaw, (float)roll);
        // ignoreCart only has an effect when there is a cart.
        bool blocked = BoxBlocked(center, half, rot, self, ignoreCart && hasCart, cartX, cartZ);
        return DynValue.NewTuple(DynValue.NewNumber(0), DynValue.NewNumber(terrainY),
                                 DynValue.NewNumber(pitch), DynValue.NewNumber(roll),
                                 DynValue.NewBoolean(blocked));
    }

    // the ground under one of the tank-box rays; over the cart, hits above its deck don't count
    static bool GroundAt(double px, double pz, double fx, double fz, double rx, double rz,
                         double side, double along, double top, bool hasCart,
                         double cartX, double cartY, double cartZ, double cartYaw, out double y)
    {
        double x = px + fx * along + rx * side;
        double z = pz + fz * along + rz * side;
        // The cart footprint is 0.8 by 1.3 half-extents. The 0.01 radius makes this close to a
        // point-in-box test.
        bool onCart = hasCart && BoxCircle(cartX, cartZ, 0.8, 1.3, cartYaw, x, z, 0.01);
        return Ground(x, top, z, onCart, cartY, out y);
    }

    // (cx, cy, cz, halfX, halfY, halfZ, pitch, yaw, roll, self, ignoreCart, cartX, cartZ)
    // -> occupied?  a plain "is anything in this box" check
    public static DynValue TankBox(ScriptExecutionContext ctx, CallbackArguments a)
    {
        Vector3 c = new Vector3((float)Num(a, 0), (float)Num(a, 1), (float)Num(a, 2));
        Vector3 half = new Vector3((float)Num(a, 3), (float)Num(a, 4), (float)Num(a, 5));
        Quaternion rot = Quaternion.Euler((float)Num(a, 6), (float)Num(a, 7), (float)Num(a, 8));
        bool occ = BoxBlocked(c, half, rot, Body(a[9]), Bool(a, 10), Num(a, 11), Num(a, 12));
        return DynValue.NewBoolean(occ);
    }
}

}
