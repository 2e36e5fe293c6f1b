// Stand-in for the game: effects (EffectList instantiating its prefabs), sounds, timed removal, camera shakes, weapon trails, level looks and ragdolls.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

[System.Serializable]
public class EffectList
{
    [System.Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true, m_attach;
        public int m_variant = -1;
    }

    public IList<EffectData> m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        List<GameObject> made = new();
        if (m_effectPrefabs == null) return made.ToArray();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || !effect.m_prefab || (variant >= 0 && effect.m_variant >= 0 && effect.m_variant != variant)) continue;
            GameObject go = Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (effect.m_attach && baseParent) go.transform.SetParent(baseParent, true);
            if (scale != 1f) go.transform.localScale *= scale;
            made.Add(go);
        }
        return made.ToArray();
    }
}

// A sound effect: its source plays when it starts, at the pitch and volume set on it.
public class ZSFX : MonoBehaviour
{
    public float m_pitchModifier = 1f, m_volumeModifier = 1f;

    /// <summary>
    /// In this stub the source plays only the clip already on it, at its own pitch and volume times
    /// the two modifiers. The game's ZSFX picks a random clip from its list and a random pitch and
    /// volume within its ranges.
    /// </summary>
    private void Start()
    {
        AudioSource source = GetComponent<AudioSource>();
        if (!source) return;
        source.pitch *= m_pitchModifier;
        source.volume *= m_volumeModifier;
        source.Play();
    }

    public void SetPitchModifier(float pitch) => m_pitchModifier = pitch;
    public void SetVolumeModifier(float volume) => m_volumeModifier = volume;
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public AudioMixerGroup m_ambientMixer;

    private void Awake() => instance = this;
}

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    private float m_time;

    private void Update()
    {
        m_time += Time.deltaTime;
        if (m_time < m_timeout) return;
        if (GetComponent<ZNetView>() is { } view && view.IsValid() && ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

public class CamShaker : MonoBehaviour
{
    public float m_strength = 1f, m_range = 50f;

    private void Start() { if (GameCamera.instance) GameCamera.instance.AddShake(transform.position, m_range, m_strength, false); }
}

public class ParticleIntensityScaler : MonoBehaviour
{
    public int maxQuality = 4;
    public float itemDropLevelMultiplier = 1f, lightIntensityMax = 2f, intensityColorMax = 2f;
    public bool scaleLights = true, scaleEmission = true, scaleSize, scaleAlpha;
}

public class MeleeWeaponTrail : MonoBehaviour
{
    public bool m_emit;
    public bool Emit { get => m_emit; set => m_emit = value; }
}

// A creature's look by level: from level 2 on, the setup for its level scales it and turns on its extra parts.
public class LevelEffects : MonoBehaviour
{
    [System.Serializable]
    public class LevelSetup
    {
        public float m_scale = 1f, m_hue, m_saturation, m_value;
        public GameObject m_enableObject;
    }

    public List<LevelSetup> m_levelSetups = new();
    public Character m_character;

    private void Start()
    {
        m_character = GetComponentInParent<Character>();
        if (m_character) SetupLevelVisualization(m_character.GetLevel());
    }

    public void SetupLevelVisualization(int level)
    {
        if (level <= 1 || m_levelSetups.Count < level - 1) return;
        LevelSetup setup = m_levelSetups[level - 2];
        transform.localScale = Vector3.one * setup.m_scale;
        if (setup.m_enableObject) setup.m_enableObject.SetActive(true);
    }
}

// The body a character leaves; it goes after m_ttl seconds.
public class Ragdoll : MonoBehaviour
{
    public float m_ttl = 8f;
    public Vector3 m_velocity;
    public ZNetView m_nview;
    private float m_time;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public void Setup(Vector3 velocity) => m_velocity = velocity;

    private void Update()
    {
        m_time += Time.deltaTime;
        if (m_time < m_ttl) return;
        if (m_nview && m_nview.IsValid() && ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}
