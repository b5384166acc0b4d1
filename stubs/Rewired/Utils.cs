// Stand-in for the input library's core: small helpers the device layers use.
using System;
using System.Security.Cryptography;
using System.Text;
using Rewired.Data.Mapping;
using Rewired.Platforms;

namespace Rewired.Utils
{
    public static class MiscTools
    {
        /// <summary>A GUID from the first 16 bytes of the SHA-256 of the text (UTF-8).</summary>
        public static Guid CreateGuidHashSHA256(string text) => new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? "")).AsSpan(0, 16));

        /// <summary>A GUID from the first 16 bytes of the SHA-1 of the text (UTF-8).</summary>
        public static Guid CreateGuidHashSHA1(string text) => new Guid(SHA1.HashData(Encoding.UTF8.GetBytes(text ?? "")).AsSpan(0, 16));

        public static void Swap<T>(ref T a, ref T b) => (a, b) = (b, a);
    }

    public static class MathTools
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Abs(float value) => value < 0f ? -value : value;
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);

        /// <summary>value moved linearly from [inMin, inMax] to [outMin, outMax].</summary>
        public static float ValueInNewRange(float value, float inMin, float inMax, float outMin, float outMax)
            => outMin + (value - inMin) * (outMax - outMin) / (inMax - inMin);
    }

    public static class ArrayTools
    {
        public static bool Contains<T>(T[] array, T value) => Array.IndexOf(array, value) >= 0;
        public static void Fill<T>(T[] array, T value) => Array.Fill(array, value);
    }

    /// <summary>What the library knows of the engine it runs in.</summary>
    public static class UnityTools
    {
        public static Platform platform => OperatingSystem.IsLinux() ? Platform.Linux : Platform.Generic;
        /// <summary>The engine here is a player, never the editor.</summary>
        public static bool isEditor => false;
        public static EditorPlatform editorPlatform => OperatingSystem.IsMacOS() ? EditorPlatform.OSX : EditorPlatform.Windows;
        /// <summary>The engine has no Input System package.</summary>
        public static bool supportsUnityInputSystem => false;
        public static readonly ExternalTools externalTools = new ExternalTools();

        public sealed class ExternalTools
        {
            public bool isUnityInputSystemEnabled => false;
        }
    }

    public static class InputTools
    {
        /// <summary>
        /// Hats of unknown controllers read as four-way: a diagonal heading (odd) is refused, and a
        /// straight one takes the four-way window, so a diagonal press counts for both neighbours.
        /// </summary>
        public static bool HandleForced4WayHatsOnUnknownControllers(int heading, ref HatType hatType)
        {
            if ((heading & 1) != 0) return false;
            hatType = HatType.FourWay;
            return true;
        }

        /// <summary>The text with every character that is not a letter or digit removed, lower case.</summary>
        public static string FormatHardwareIdentifierString(string text)
        {
            var sb = new StringBuilder(text.Length);
            foreach (char c in text)
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            return sb.ToString();
        }
    }

    public static class SystemInfo
    {
        public static bool is64Bit => Environment.Is64BitProcess;
    }
}

namespace Rewired.Utils.Interfaces
{
    /// <summary>Something that holds values of T.</summary>
    public interface IGetValues<T>
    {
        /// <summary>Adds the values to results; returns how many were added.</summary>
        int GetValues(System.Collections.Generic.IList<T> results);
    }
}
