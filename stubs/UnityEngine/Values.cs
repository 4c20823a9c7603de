// Stand-in for the Unity engine's value types: Vector3, Quaternion, Mathf, Color and Bounds. The
// engine cannot be had here; this is written from the calls in this repository.
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero
        {
            get { return new Vector3(0f, 0f, 0f); }
        }

        public static Vector3 up
        {
            get { return new Vector3(0f, 1f, 0f); }
        }

        public static Vector3 right
        {
            get { return new Vector3(1f, 0f, 0f); }
        }

        public static Vector3 forward
        {
            get { return new Vector3(0f, 0f, 1f); }
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static Vector3 operator *(Vector3 a, float d)
        {
            return new Vector3(a.x * d, a.y * d, a.z * d);
        }

        public static Vector3 Scale(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        }

        public static Vector3 Min(Vector3 a, Vector3 b)
        {
            return new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        }

        public static Vector3 Max(Vector3 a, Vector3 b)
        {
            return new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", Shown(x), Shown(y), Shown(z));
        }

        /// <summary>
        /// Adding zero after rounding drops the sign of a value that rounds to zero, so it reads 0.00
        /// rather than -0.00.
        /// </summary>
        private static double Shown(float value)
        {
            return Math.Round(value, 2) + 0.0;
        }
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity
        {
            get { return new Quaternion(0f, 0f, 0f, 1f); }
        }

        /// <summary>
        /// The angle is in degrees; a positive angle turns counter-clockwise looking down the axis.
        /// </summary>
        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            double halfAngle = angle * Math.PI / 360.0;
            double scale = Math.Sin(halfAngle) / Math.Sqrt(axis.x * axis.x + axis.y * axis.y + axis.z * axis.z);
            return new Quaternion((float)(axis.x * scale), (float)(axis.y * scale), (float)(axis.z * scale), (float)Math.Cos(halfAngle));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
                a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public static Vector3 operator *(Quaternion rotation, Vector3 point)
        {
            Quaternion turned = rotation * new Quaternion(point.x, point.y, point.z, 0f) * Inverse(rotation);
            return new Vector3(turned.x, turned.y, turned.z);
        }

        public static Quaternion Inverse(Quaternion rotation)
        {
            return new Quaternion(-rotation.x, -rotation.y, -rotation.z, rotation.w);
        }

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            double dot = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
            // q and -q are the same rotation; taking the nearer one turns the short way round.
            if (dot < 0.0)
            {
                b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
                dot = -dot;
            }
            double angle = Math.Acos(Math.Min(dot, 1.0));
            if (angle < 1e-6)
            {
                return b;
            }
            float fromWeight = (float)(Math.Sin((1.0 - t) * angle) / Math.Sin(angle));
            float toWeight = (float)(Math.Sin(t * angle) / Math.Sin(angle));
            return new Quaternion(
                a.x * fromWeight + b.x * toWeight,
                a.y * fromWeight + b.y * toWeight,
                a.z * fromWeight + b.z * toWeight,
                a.w * fromWeight + b.w * toWeight);
        }

        /// <summary>
        /// Gives the angle in degrees, from 0 to 360, about an axis whose largest component is
        /// positive, so that turns about the same axis read alike.
        /// </summary>
        public void ToAngleAxis(out float angle, out Vector3 axis)
        {
            double sine = Math.Sqrt(x * x + y * y + z * z);
            if (sine < 1e-6)
            {
                angle = 0f;
                axis = Vector3.up;
                return;
            }
            double largest = Math.Abs(x) >= Math.Max(Math.Abs(y), Math.Abs(z)) ? x : (Math.Abs(y) >= Math.Abs(z) ? y : z);
            double sign = largest < 0.0 ? -1.0 : 1.0;
            axis = new Vector3((float)(x * sign / sine), (float)(y * sign / sine), (float)(z * sign / sine));
            angle = (float)(2.0 * Math.Atan2(sine, w * sign) * 180.0 / Math.PI);
        }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;

        public static float Sin(float f)
        {
            return (float)Math.Sin(f);
        }

        public static float Min(float a, float b)
        {
            return Math.Min(a, b);
        }

        public static float Max(float a, float b)
        {
            return Math.Max(a, b);
        }

        public static int Clamp(int value, int min, int max)
        {
            return Math.Min(Math.Max(value, min), max);
        }

        public static float Clamp01(float value)
        {
            return Math.Min(Math.Max(value, 0f), 1f);
        }

        public static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * Clamp01(t);
        }

        public static float Repeat(float t, float length)
        {
            // Unity's Mathf.Repeat clamps this result to between 0 and length; this stub returns
            // it unclamped.
            return t - (float)Math.Floor(t / length) * length;
        }

        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = t * t * (3f - 2f * t);
            return from + (to - from) * t;
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white
        {
            get { return new Color(1f, 1f, 1f, 1f); }
        }

        public static Color black
        {
            get { return new Color(0f, 0f, 0f, 1f); }
        }

        public static Color operator *(Color color, float d)
        {
            return new Color(color.r * d, color.g * d, color.b * d, color.a * d);
        }

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        /// <summary>
        /// Hue, saturation and value from 0 to 1; the hue walks red, yellow, green, cyan, blue,
        /// magenta and back to red.
        /// </summary>
        public static Color HSVToRGB(float H, float S, float V)
        {
            float sector = Mathf.Repeat(H, 1f) * 6f;
            float within = sector - (float)Math.Floor(sector);
            float lowest = V * (1f - S);
            float falling = V * (1f - S * within);
            float rising = V * (1f - S * (1f - within));
            switch ((int)sector % 6)
            {
                case 0: return new Color(V, rising, lowest, 1f);
                case 1: return new Color(falling, V, lowest, 1f);
                case 2: return new Color(lowest, V, rising, 1f);
                case 3: return new Color(lowest, falling, V, 1f);
                case 4: return new Color(rising, lowest, V, 1f);
                default: return new Color(V, lowest, falling, 1f);
            }
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "RGBA({0:0.00}, {1:0.00}, {2:0.00}, {3:0.00})", r, g, b, a);
        }
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 extents;
    }
}
