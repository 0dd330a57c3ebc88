/*
 * Makes a round's glow flicker by scaling one renderer's emission colour through a
 * MaterialPropertyBlock, leaving the shared material untouched. Awake picks the renderer and reads
 * the material's base emission. Each Update picks a new random target brightness at random
 * intervals, now and then a dim dropout, and eases the current level towards it. OnDisable clears
 * the block so the renderer shows the material's own colour again.
 */
using UnityEngine;
using FistVR;

namespace BeamBMG
{
    [RequireComponent(typeof(FVRFireArmRound))]
    public class RoundFlicker : MonoBehaviour
    {
        [Tooltip("The renderer showing the glowing round (the prefab's UnfiredRenderer). Empty = taken from the FVRFireArmRound")]
        public Renderer Target;

        [Tooltip("Brightness varies by up to this fraction (0.15 = +-15%)")]
        public float FlickerAmount = 0.15f;

        [Tooltip("Chance per flicker step of a brief dim dropout")]
        [Range(0f, 1f)]
        public float DropoutChance = 0.05f;

        [Tooltip("How dim a dropout gets, as a fraction of normal brightness")]
        [Range(0f, 1f)]
        public float DropoutLevel = 0.55f;

        [Tooltip("A new random brightness value is picked every this many seconds (min, max)")]
        public float MinStep = 0.02f;
        public float MaxStep = 0.07f;

        [Tooltip("Seconds the brightness takes to follow each new value (smaller = harsher)")]
        public float Smoothing = 0.012f;

        FVRFireArmRound m_round;
        MaterialPropertyBlock m_block;
        int m_idEmission;
        /// <summary>
        /// Used as the base only when the target's material has no _EmissionColor property;
        /// otherwise Awake overwrites it with the material's colour.
        /// </summary>
        Color m_baseEmission = new Color(3.5f, 3.5f, 3.5f, 1f);

        /// <summary>
        /// Seconds left before the next random target; starting at 0 makes the first Update pick
        /// one at once.
        /// </summary>
        float m_timer;
        float m_level = 1f;
        float m_targetLevel = 1f;

        void Awake()
        {
            m_round = GetComponent<FVRFireArmRound>();
            if (Target == null && m_round != null) Target = m_round.UnfiredRenderer;

            m_block = new MaterialPropertyBlock();
            m_idEmission = Shader.PropertyToID("_EmissionColor");

            if (Target != null && Target.sharedMaterial != null && Target.sharedMaterial.HasProperty("_EmissionColor"))
                m_baseEmission = Target.sharedMaterial.GetColor("_EmissionColor");
        }

        void OnDisable()
        {
            // Passing null removes the overrides, so the renderer falls back to the plain shared
            // material.
            if (Target != null) Target.SetPropertyBlock(null);
        }

        void Update()
        {
            if (Target == null || !Target.enabled) return;

            float dt = Time.deltaTime;
            m_timer -= dt;
            if (m_timer <= 0f)
            {
                // The upper bound is kept at least 1 ms above MinStep, so a MaxStep set below
                // MinStep still gives a usable range.
                m_timer = Random.Range(MinStep, Mathf.Max(MaxStep, MinStep + 0.001f));
                m_targetLevel = 1f + Random.Range(-FlickerAmount, FlickerAmount);
                // A dropout replaces the random level outright, so with the defaults about one
                // step in twenty dims to 0.55.
                if (Random.value < DropoutChance) m_targetLevel = DropoutLevel;
            }

            // Frame-rate independent easing: with Smoothing 0.012 and a 60 fps frame (dt 0.0167),
            // t = 1 - e^-1.39 ≈ 0.75, so the level covers three quarters of the gap each frame.
            float t = 1f - Mathf.Exp(-dt / Mathf.Max(Smoothing, 0.001f));
            m_level = Mathf.Lerp(m_level, m_targetLevel, t);

            // Reads the current block first so any other overrides on the renderer are kept; only
            // the emission colour is replaced.
            Target.GetPropertyBlock(m_block);
            m_block.SetColor(m_idEmission, new Color(m_baseEmission.r * m_level, m_baseEmission.g * m_level,
                                                     m_baseEmission.b * m_level, 1f));
            Target.SetPropertyBlock(m_block);
        }
    }
}
