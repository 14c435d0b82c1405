// Stand-in for UnityEngine's Quaternion: a small reimplementation of Unity's rotation maths, with Unity's semantics.
using System;
using System.Globalization;

namespace UnityEngine;

public struct Quaternion : IEquatable<Quaternion>
{
    public float x;
    public float y;
    public float z;
    public float w;

    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

    public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

    public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
        a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        // v' = v + w*t + q.xyz x t, with t = 2 * (q.xyz x v)
        var u = new Vector3(q.x, q.y, q.z);
        Vector3 t = Vector3.Cross(u, v) * 2f;
        return v + t * q.w + Vector3.Cross(u, t);
    }

    public static bool operator ==(Quaternion a, Quaternion b) => Dot(a, b) > 0.999999f;
    public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);

    public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

    public static Quaternion AngleAxis(float angle, Vector3 axis)
    {
        float m = axis.magnitude;
        if (m < 1e-6f)
            return identity;
        float half = angle * Mathf.Deg2Rad * 0.5f;
        float s = (float)Math.Sin(half) / m;
        return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(half));
    }

    public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
    {
        Vector3 f = fromDirection.normalized, t = toDirection.normalized;
        if (f.sqrMagnitude == 0f || t.sqrMagnitude == 0f)
            return identity;
        float d = Vector3.Dot(f, t);
        if (d >= 0.999999f)
            return identity;
        if (d <= -0.999999f)
        {
            // Opposite: half turn about any axis perpendicular to 'from'.
            Vector3 axis = Vector3.Cross(Vector3.right, f);
            if (axis.sqrMagnitude < 1e-6f) axis = Vector3.Cross(Vector3.up, f);
            axis = axis.normalized;
            return new Quaternion(axis.x, axis.y, axis.z, 0f);
        }
        Vector3 c = Vector3.Cross(f, t);
        return Normalized(new Quaternion(c.x, c.y, c.z, 1f + d));
    }

    public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

    public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
    {
        Vector3 f = forward.normalized;
        // A zero forward gives identity with no message, where Unity also logs that the look
        // rotation viewing vector is zero.
        if (f.sqrMagnitude == 0f)
            return identity;
        Vector3 r = Vector3.Cross(upwards, f);
        if (r.sqrMagnitude < 1e-10f)
        {
            // 'upwards' is zero or parallel to forward: use any perpendicular.
            r = Vector3.Cross(Vector3.up, f);
            if (r.sqrMagnitude < 1e-6f) r = Vector3.Cross(Vector3.forward, f);
        }
        r = r.normalized;
        Vector3 u = Vector3.Cross(f, r);

        // Rotation matrix columns are r, u, f.
        float m00 = r.x, m01 = u.x, m02 = f.x;
        float m10 = r.y, m11 = u.y, m12 = f.y;
        float m20 = r.z, m21 = u.z, m22 = f.z;
        float trace = m00 + m11 + m22;
        Quaternion q;
        if (trace > 0f)
        {
            float s = (float)Math.Sqrt(trace + 1f) * 2f;
            q = new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s);
        }
        else if (m00 > m11 && m00 > m22)
        {
            float s = (float)Math.Sqrt(1f + m00 - m11 - m22) * 2f;
            q = new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
        }
        else if (m11 > m22)
        {
            float s = (float)Math.Sqrt(1f + m11 - m00 - m22) * 2f;
            q = new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
        }
        else
        {
            float s = (float)Math.Sqrt(1f + m22 - m00 - m11) * 2f;
            q = new Quaternion((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s);
        }
        return Normalized(q);
    }

    public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => SlerpUnclamped(a, b, Mathf.Clamp01(t));

    private static Quaternion SlerpUnclamped(Quaternion a, Quaternion b, float t)
    {
        float dot = Dot(a, b);
        if (dot < 0f)
        {
            b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
            dot = -dot;
        }
        float wa, wb;
        if (dot > 0.9995f)
        {
            wa = 1f - t;
            wb = t;
        }
        else
        {
            float theta = (float)Math.Acos(dot);
            float sin = (float)Math.Sin(theta);
            wa = (float)Math.Sin((1f - t) * theta) / sin;
            wb = (float)Math.Sin(t * theta) / sin;
        }
        return Normalized(new Quaternion(
            a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb));
    }

    public static Quaternion Inverse(Quaternion q)
    {
        float n = Dot(q, q);
        if (n == 0f)
            return q;
        return new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
    }

    public static float Angle(Quaternion a, Quaternion b)
    {
        float dot = Dot(a, b);
        if (dot > 0.999999f)
            return 0f;
        return (float)Math.Acos(Math.Min(Math.Abs(dot), 1f)) * 2f * Mathf.Rad2Deg;
    }

    public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta)
    {
        float angle = Angle(from, to);
        if (angle == 0f)
            return to;
        return SlerpUnclamped(from, to, Math.Min(1f, maxDegreesDelta / angle));
    }

    // Unity order: Z first, then X, then Y, about the world axes.
    public static Quaternion Euler(float x, float y, float z) =>
        AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

    public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);

    /// <summary>
    /// Read-only here, while Unity also lets eulerAngles be assigned to set the rotation.
    /// </summary>
    public Vector3 eulerAngles
    {
        get
        {
            // Computed in double: near x = +-90 the float entries cancel badly.
            double qx = x, qy = y, qz = z, qw = w;
            double n = Math.Sqrt(qx * qx + qy * qy + qz * qz + qw * qw);
            if (n < 1e-12) return Vector3.zero;
            qx /= n; qy /= n; qz /= n; qw /= n;
            // Relevant rotation-matrix entries of R = Ry * Rx * Rz.
            double m00 = 1 - 2 * (qy * qy + qz * qz);
            double m01 = 2 * (qx * qy - qw * qz);
            double m02 = 2 * (qx * qz + qw * qy);
            double m10 = 2 * (qx * qy + qw * qz);
            double m11 = 1 - 2 * (qx * qx + qz * qz);
            double m12 = 2 * (qy * qz - qw * qx);
            double m22 = 1 - 2 * (qx * qx + qy * qy);

            double sx = -m12;
            double cx = Math.Sqrt(m10 * m10 + m11 * m11); // |cos x|
            double ex = Math.Atan2(sx, cx), ey, ez;
            if (cx < 1e-9)
            {
                // Gimbal lock (x = +-90): only y -/+ z is determined; put it all in y.
                ey = Math.Atan2(Math.Sign(sx) * m01, m00);
                ez = 0;
            }
            else
            {
                ey = Math.Atan2(m02, m22);
                ez = Math.Atan2(m10, m11);
            }
            const double r2d = 180 / Math.PI;
            return new Vector3(Wrap(ex * r2d), Wrap(ey * r2d), Wrap(ez * r2d));
        }
    }

    private static float Wrap(double degrees)
    {
        float d = (float)(degrees % 360.0);
        if (d < 0f) d += 360f;
        return d >= 360f ? 0f : d;
    }

    private static Quaternion Normalized(Quaternion q)
    {
        float n = (float)Math.Sqrt(Dot(q, q));
        if (n < 1e-12f)
            return identity;
        return new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n);
    }

    public bool Equals(Quaternion other) =>
        x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z) && w.Equals(other.w);
    public override bool Equals(object? other) => other is Quaternion q && Equals(q);
    public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode() ^ z.GetHashCode() ^ w.GetHashCode();

    public override string ToString() =>
        string.Format(CultureInfo.InvariantCulture, "({0:F5}, {1:F5}, {2:F5}, {3:F5})", x, y, z, w);
}
