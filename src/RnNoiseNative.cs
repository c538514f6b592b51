using System;
using System.Runtime.InteropServices;

namespace AirportMicFix
{
    /// <summary>
    /// P/Invoke binding to the native RNNoise library (librnnoise / rnnoise.dll). RNNoise works on
    /// 48 kHz mono audio in frames of rnnoise_get_frame_size() samples, in the 16-bit range.
    /// </summary>
    public static class RnNoiseNative
    {
        private const string Lib = "rnnoise";

        [DllImport(Lib)]
        internal static extern IntPtr rnnoise_create(IntPtr model);

        [DllImport(Lib)]
        internal static extern void rnnoise_destroy(IntPtr state);

        /// <summary>Denoises one frame from input into output and returns its voice probability.</summary>
        [DllImport(Lib)]
        internal static extern float rnnoise_process_frame(IntPtr state, float[] output, float[] input);

        [DllImport(Lib)]
        internal static extern int rnnoise_get_frame_size();

        public static bool IsAvailable { get; private set; }
        public static string LoadError { get; private set; }
        private static bool _loadTried;

        /// <summary>
        /// Tries the library once by creating and destroying a state. It never throws: a missing or
        /// wrong library leaves IsAvailable false and its message in LoadError, and the processors
        /// then pass audio through without denoising.
        /// </summary>
        public static void EnsureLoaded()
        {
            if (_loadTried) return;
            _loadTried = true;
            try
            {
                IntPtr state = rnnoise_create(IntPtr.Zero);
                if (state == IntPtr.Zero)
                {
                    LoadError = "rnnoise_create returned no state";
                    return;
                }
                rnnoise_destroy(state);
                IsAvailable = true;
                Plugin.Log.LogInfo("RNNoise native library loaded.");
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException || ex is BadImageFormatException)
            {
                LoadError = ex.Message;
                Plugin.Log.LogError("RNNoise native library unavailable: " + ex.Message);
            }
        }
    }
}
