/*
 * Plays a looping 3D hum from the round while its unfired renderer is visible, fading the volume
 * in and out and stopping the AudioSource at zero. The pitch is bent by a doppler shift computed
 * each frame from how fast the round and the AudioListener close on each other, scaled by
 * DopplerAmount, clamped and smoothed; Unity's own doppler is turned off so only this one applies.
 * Unless a clip is assigned, the sound is a one-second buzz synthesised on first use and shared by
 * every instance through a static field.
 */
using System;
using UnityEngine;
using FistVR;

namespace BeamBMG
{
    // Only on the intact round, with an exaggerated doppler.
    // By default it uses a buzz generated in code.
    [RequireComponent(typeof(FVRFireArmRound))]
    public class RoundHum : MonoBehaviour
    {
        [Tooltip("Optional. Leave empty to use the buzz generated in code")]
        public AudioClip HumClip;

        [Tooltip("Loudness (0-1)")]
        public float Volume = 0.2f;

        [Tooltip("Overdriven doppler: how strongly moving / shaking the round bends the pitch. 1 is realistic, the default is wildly exaggerated")]
        public float DopplerAmount = 60f;

        [Tooltip("Pitch is never pushed outside 1/this .. this times the base pitch")]
        public float MaxPitchBend = 3f;

        [Tooltip("Seconds the pitch takes to follow the doppler shift (smaller = twitchier)")]
        public float DopplerSmoothing = 0.03f;

        [Tooltip("Base pitch of the generated hum is 50 Hz, this multiplies it")]
        public float Pitch = 1f;

        [Tooltip("Distance where it is at full volume, metres")]
        public float MinDistance = 0.25f;

        [Tooltip("Distance where it can no longer be heard, metres")]
        public float MaxDistance = 6f;

        [Tooltip("Seconds to fade in / out")]
        public float FadeTime = 0.08f;

        FVRFireArmRound m_round;
        AudioSource m_source;

        const float SpeedOfSound = 343f;
        AudioListener m_listener;
        Vector3 m_lastPos;
        Vector3 m_lastListenerPos;
        bool m_haveLast;
        /// <summary>
        /// Current smoothed pitch multiplier; 1 means no doppler bend.
        /// </summary>
        float m_bend = 1f;

        /// <summary>
        /// Built by the first GetGeneratedBuzz call and reused by every later instance.
        /// </summary>
        static AudioClip s_generated;

        void Awake()
        {
            m_round = GetComponent<FVRFireArmRound>();

            // The source is added at runtime, so the Inspector settings are copied onto it here;
            // MinDistance and MaxDistance are only read at this point, while Volume and Pitch are
            // reapplied every frame.
            m_source = gameObject.AddComponent<AudioSource>();
            m_source.clip = (HumClip != null) ? HumClip : GetGeneratedBuzz();
            m_source.loop = true;
            m_source.playOnAwake = false;
            m_source.spatialBlend = 1f;
            // Zero so Unity adds no doppler of its own on top of the one UpdateDoppler computes.
            m_source.dopplerLevel = 0f;
            m_source.rolloffMode = AudioRolloffMode.Linear;
            m_source.minDistance = MinDistance;
            m_source.maxDistance = MaxDistance;
            m_source.pitch = Pitch;
            // Starts silent; Update fades it up from here.
            m_source.volume = 0f;
        }

        bool IsUnfired()
        {
            return m_round != null && m_round.UnfiredRenderer != null && m_round.UnfiredRenderer.enabled;
        }

        void Update()
        {
            float target = IsUnfired() ? Volume : 0f;
            // Sized so a full fade from 0 to Volume takes FadeTime: with Volume 0.2 and FadeTime
            // 0.08, a 60 fps frame moves about 0.042.
            float step = Volume * Time.deltaTime / Mathf.Max(FadeTime, 0.001f);
            m_source.volume = Mathf.MoveTowards(m_source.volume, target, step);

            UpdateDoppler();

            // Playback follows the volume: it starts once the fade rises above zero and stops once
            // it is back at zero, so a hidden round plays nothing.
            if (m_source.volume > 0f && !m_source.isPlaying) m_source.Play();
            else if (m_source.volume <= 0f && m_source.isPlaying) m_source.Stop();
        }

        void UpdateDoppler()
        {
            float dt = Time.deltaTime;
            // A zero delta would divide by zero in the velocities below.
            if (dt <= 0f) return;

            // Looked up again whenever the cached listener is gone or disabled.
            if (m_listener == null || !m_listener.enabled) m_listener = FindObjectOfType<AudioListener>();
            if (m_listener == null) return;

            Vector3 pos = transform.position;
            Vector3 lpos = m_listener.transform.position;

            // The first frame with a listener only records positions, since a velocity needs two
            // samples.
            if (!m_haveLast)
            {
                m_lastPos = pos;
                m_lastListenerPos = lpos;
                m_haveLast = true;
                return;
            }

            Vector3 toListener = lpos - pos;
            float dist = toListener.magnitude;
            float relative = 1f;              // classic doppler from relative motion

            if (dist > 0.001f)
            {
                Vector3 dir = toListener / dist;
                // Velocities are one-frame finite differences projected onto the line between the
                // round and the listener.
                float vSource   = Vector3.Dot((pos - m_lastPos) / dt, dir);          // moving towards listener = +
                float vListener = Vector3.Dot((lpos - m_lastListenerPos) / dt, -dir); // moving towards source = +
                float closing = vSource + vListener;
                // Example: closing at 2 m/s with DopplerAmount 60 gives 1 + 60 * 2 / 343 ≈ 1.35, a
                // 35% pitch rise; with an amount of 1 it would be under 1%.
                relative = 1f + DopplerAmount * closing / SpeedOfSound;              // overdriven
            }

            m_lastPos = pos;
            m_lastListenerPos = lpos;

            // The limit is kept above 1 so the clamp range never collapses or inverts; with
            // MaxPitchBend 3 the multiplier stays within 0.33 to 3.
            float bend = Mathf.Max(MaxPitchBend, 1.01f);
            relative = Mathf.Clamp(relative, 1f / bend, bend);

            // Chase it quickly, so shakes and quick throws make it warble
            m_bend = Mathf.Lerp(m_bend, relative, 1f - Mathf.Exp(-dt / Mathf.Max(DopplerSmoothing, 0.001f)));
            m_source.pitch = Pitch * m_bend;
        }

        // A synthesized electronic buzz: 50 Hz harmonics, frequency-wobbled by slow drifts,
        // with a tremolo on top and soft-clipped for a rasp.
        static AudioClip GetGeneratedBuzz()
        {
            // Returns the cached clip, so the synthesis below runs at most once.
            if (s_generated != null) return s_generated;

            int rate = 22050;
            int len = rate;                            // 1 second, loop cleanly
            float[] d = new float[len];

            // Harmonics (multiples of 50 Hz), amplitudes, phases
            float[,] high = {
                {1f, 0.70f, 0.4f}, {2f, 1.00f, 0f}, {3f, 0.55f, 2.1f}, {4f, 0.6f, 1.2f}
            };
            // The drift and tremolo use whole-hertz frequencies and the buzz uses multiples of 50
            // Hz, so every component finishes whole cycles within the one-second buffer.
            float[] lowF = { 1f, 2f, 3f, 5f, 8f };
            float[] lowA = { 1f, 0.8f, 0.6f, 0.4f, 0.25f };
            float[] lowP = { 0.3f, 2.2f, 4.1f, 1f, 5.5f };

            float[] trF = { 1f, 3f, 4f, 6f, 9f };
            float[] trA = { 1f, 0.7f, 0.6f, 0.4f, 0.3f };
            float[] trP = { 1.7f, 0.4f, 3.3f, 5f, 2.6f };

            float lowSum = 0f, tremSum = 0f;
            // Each term below is divided by its set's amplitude sum, keeping the drift and tremolo
            // signals within -1..1.
            for (int k = 0; k < 5; k++) { lowSum += lowA[k]; tremSum += trA[k]; }

            for (int i = 0; i < len; i++)
            {
                float t = i / (float)rate;

                // Slow drift, slightly ragged
                float low = 0f;
                for (int k = 0; k < 5; k++)
                    low += lowA[k] * Mathf.Sin(2f * Mathf.PI * lowF[k] * t + lowP[k]) / lowSum;

                // Coil tremolo
                float trem = 0f;
                for (int k = 0; k < 5; k++)
                    trem += trA[k] * Mathf.Sin(2f * Mathf.PI * trF[k] * t + trP[k]) / tremSum;

                // Buzz tone, FM wobbled by the slow drift, then soft-clipped for a harsh edge
                float hi = 0f;
                for (int k = 0; k < high.GetLength(0); k++)
                {
                    float f = high[k, 0];
                    // The drift modulates phase, not amplitude: 6 * 0.06 = 0.36 rad times the
                    // harmonic number, so the fourth harmonic swings by up to about 1.44 rad.
                    float ph = 2f * Mathf.PI * 50f * f * t + high[k, 2] + 6f * 0.06f * f * low;
                    hi += high[k, 1] * Mathf.Sin(ph);
                }

                // The tremolo scales the sum by 0.78 to 1.22 before tanh, which bounds every
                // sample to -1..1 and rounds off the loudest peaks.
                d[i] = (float)Math.Tanh(0.6f * (hi * (1f + 0.22f * trem)));
            }

            // A couple of light smoothing passes take the top off
            float[] sm = new float[len];
            float y = 0f;
            for (int pass = 0; pass < 2; pass++)
                for (int i = 0; i < len; i++) { y = y + 0.16f * (d[i] - y); sm[i] = y; }

            // Normalise to 0.8
            float peak = 0f;
            for (int i = 0; i < sm.Length; i++) peak = Mathf.Max(peak, Mathf.Abs(sm[i]));
            // Skipped on an all-silent buffer to avoid dividing by zero.
            if (peak > 0f)
                for (int i = 0; i < sm.Length; i++) sm[i] = sm[i] / peak * 0.8f;

            // Mono, at the same 22050 Hz rate the samples were generated for, and not streamed.
            s_generated = AudioClip.Create("BeamRoundBuzz", sm.Length, 1, rate, false);
            s_generated.SetData(sm, 0);
            return s_generated;
        }
    }
}
