/*
 * Nested helpers for the videos page: a set of choice flags for handling a missing codec, and an
 * AxHost wrapper that drives an ActiveX control only through late-bound reflection by member name.
 * Getters fall back to 0 or an empty string, and setters and calls do nothing, when the control or
 * the child object is null.
 */
using System;
using System.Reflection;
using System.Windows.Controls;

namespace AdvancedMediaGallery.Views;

public partial class VideosPage : UserControl, ISearchRefreshable
{
    /// <summary>
    /// Each property records one possible response to a video whose codec is missing, and
    /// DontShowAgain records whether to skip the prompt.
    /// </summary>
    private sealed class MissingCodecAction
    {
        public bool OpenMicrosoftHevc { get; set; }
        public bool OpenKLite { get; set; }
        public bool PlayInVlc { get; set; }
        public bool ConvertToMp4 { get; set; }
        public bool DontShowAgain { get; set; }
    }

    private sealed class WmpHost : System.Windows.Forms.AxHost
    {
        /// <summary>
        /// The class id given to the base chooses the hosted ActiveX control.
        /// </summary>
        public WmpHost() : base("6BF52A52-394A-11D3-B153-00C04F79FAA6") { }
        public double Duration => GetDouble("currentMedia", "duration");
        public double Position { get => GetDouble("controls", "currentPosition"); set => SetNested("controls", "currentPosition", value); }
        public int PlayState => GetInt("playState");
        public string Status => GetString("status");
        public void Open(string path) => Set("URL", path);
        public void Play() => InvokeNested("controls", "play");
        public void Pause() => InvokeNested("controls", "pause");
        public void Stop() => InvokeNested("controls", "stop");
        public void SetUiMode(string mode) => Set("uiMode", mode);
        public void SetStretchToFit(bool value) => Set("stretchToFit", value);
        public void SetFullScreen(bool value) => Set("fullScreen", value);
        /// <summary>
        /// Takes a 0 to 1 fraction and sends a whole percentage; 0.456 becomes 46, and 1.7 is
        /// clamped to 100.
        /// </summary>
        public void SetVolume(double value) => SetNested("settings", "volume", (int)Math.Round(Math.Clamp(value, 0d, 1d) * 100d));
        object? Ocx => GetOcx();
        object? GetNested(string objectName) { var ocx = Ocx; return ocx?.GetType().InvokeMember(objectName, BindingFlags.GetProperty, null, ocx, null); }
        object? Get(string propertyName) { var ocx = Ocx; return ocx?.GetType().InvokeMember(propertyName, BindingFlags.GetProperty, null, ocx, null); }
        /// <summary>
        /// Reads a property from a child object such as "controls"; a null child or a null value
        /// gives 0.
        /// </summary>
        double GetDouble(string objectName, string propertyName)
        {
            var nested = GetNested(objectName);
            if (nested is null) return 0d;
            var value = nested.GetType().InvokeMember(propertyName, BindingFlags.GetProperty, null, nested, null);
            return value is not null ? Convert.ToDouble(value) : 0d;
        }
        int GetInt(string propertyName) { var value = Get(propertyName); return value is not null ? Convert.ToInt32(value) : 0; }
        string GetString(string propertyName) => Get(propertyName)?.ToString() ?? "";
        void Set(string propertyName, object value) { var ocx = Ocx; ocx?.GetType().InvokeMember(propertyName, BindingFlags.SetProperty, null, ocx, new[] { value }); }
        void SetNested(string objectName, string propertyName, object value) { var nested = GetNested(objectName); nested?.GetType().InvokeMember(propertyName, BindingFlags.SetProperty, null, nested, new[] { value }); }
        void InvokeNested(string objectName, string methodName) { var nested = GetNested(objectName); nested?.GetType().InvokeMember(methodName, BindingFlags.InvokeMethod, null, nested, null); }
    }
}
