/*
 * Holds the mixer's persisted configuration as mutable properties with defaults, so a newly
 * constructed instance is already a complete configuration. Ducking parameters are grouped in a
 * nested DuckingSettings object. Per-session values live in string-keyed dictionaries that start
 * empty.
 */
using System.Collections.Generic;

namespace AudioMixer.Settings
{
    public class AppSettings
    {
        public string Version { get; set; } = "1.0";

        // ミキシング設定
        public string? SelectedMicrophoneDeviceId { get; set; }
        public string? SelectedOutputDeviceId { get; set; }
        public string? VirtualCableDeviceId { get; set; }
        public bool MicToMix { get; set; } = false;

        // ダッキング設定
        public DuckingSettings Ducking { get; set; } = new();

        // セッションボリューム保存
        public Dictionary<string, float> SessionVolumes { get; set; } = new();
        /// <summary>
        /// A key missing from these dictionaries means nothing was stored for it, so readers must
        /// supply their own fallback value.
        /// </summary>
        public Dictionary<string, bool> SessionMutes { get; set; } = new();

        // ダッキング対象
        public Dictionary<string, bool> DuckTargets { get; set; } = new();

        // ミキシング状態
        public bool IsMixingEnabled { get; set; } = true;

        // ── ミックス制御用の追加フィールド ──────────────
        public float MasterGain              { get; set; } = 1.0f;
        /// <summary>
        /// Every gain defaults to 1.0f.
        /// </summary>
        public float LoopbackInputGain       { get; set; } = 1.0f;
        public float MicGain                 { get; set; } = 1.0f;
        /// <summary>
        /// Starts empty like the session dictionaries above, so every session is initially absent
        /// from both mix maps.
        /// </summary>
        public Dictionary<string, float> PerSessionMixGains   { get; set; } = new();
        public Dictionary<string, bool>  SessionMixRouting    { get; set; } = new();
    }

    public class DuckingSettings
    {
        public bool IsEnabled { get; set; } = true;
        public float Threshold { get; set; } = 0.02f;
        public float ReductionFactor { get; set; } = 0.2f;
        public float AttackMs { get; set; } = 100f;
        public float ReleaseMs { get; set; } = 800f;
        public float HoldMs { get; set; } = 300f;
        public int AttackFrameCount { get; set; } = 3;
    }
}
