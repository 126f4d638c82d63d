// Stand-in for the game's Explosion and SoundPlayer/SoundEffectVariations (global namespace as in the game; game
// not available here): an explosion hurts units and pushes bodies around it when it starts; the explosion
// prefabs are inactive templates with a particle child; SoundPlayer plays a short generated clip one-shot.
using System.Collections.Generic;
using UnityEngine;

public class Explosion : MonoBehaviour
{
    public float radius = 4f;
    public float damage = 250f;
    public float force = 12f;

    void Start()
    {
        float scale = Mathf.Max(0.01f, transform.lossyScale.x);
        float r = radius * scale;
        Vector3 at = transform.position;
        HashSet<DataHandler> hurt = new HashSet<DataHandler>();
        HashSet<Rigidbody> pushed = new HashSet<Rigidbody>();
        foreach (Collider c in Physics.OverlapSphere(at, r, ~0, QueryTriggerInteraction.Ignore))
        {
            if (c == null) continue;
            Vector3 to = c.transform.position - at;
            float fall = Mathf.Clamp01(1f - to.magnitude / r);
            Vector3 dir = to.sqrMagnitude > 0.0001f ? to.normalized : Vector3.up;
            DataHandler d = c.GetComponentInParent<DataHandler>();
            if (d != null && !d.Dead && d.healthHandler != null && hurt.Add(d))
                d.healthHandler.TakeDamage(damage * (0.3f + 0.7f * fall), dir, null, DamageType.Explosion);
            Rigidbody rb = c.attachedRigidbody;
            if (rb != null && !rb.isKinematic && pushed.Add(rb))
                rb.AddForce((dir + Vector3.up * 0.5f) * force * fall, ForceMode.VelocityChange);
        }
    }

    // An inactive prefab: the Explosion on the root and a ParticleSystem child for the flash and smoke.
    internal static Explosion MakeTemplate(string name, float radius, float damage, float force)
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        Object.DontDestroyOnLoad(go);
        Explosion e = go.AddComponent<Explosion>();
        e.radius = radius;
        e.damage = damage;
        e.force = force;
        GameObject fx = new GameObject("Particles");
        fx.transform.SetParent(go.transform, false);
        fx.AddComponent<ParticleSystem>();
        return e;
    }
}

public static class SoundEffectVariations
{
    public enum MaterialType
    {
        Default,
        Dirt_Tires
    }
}

public class SoundPlayer : MonoBehaviour
{
    static AudioClip _clip;

    // Plays the sound at the position (under the parent if one is given) and returns its source; null for no sound.
    public AudioSource PlaySoundEffect(string soundRef, float volumeMultiplier, Vector3 position,
        SoundEffectVariations.MaterialType material = SoundEffectVariations.MaterialType.Default, Transform parent = null, float pitch = 1f)
    {
        if (string.IsNullOrEmpty(soundRef)) return null;
        GameObject go = new GameObject("Sound " + soundRef);
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.position = position;
        AudioSource src = go.AddComponent<AudioSource>();
        src.clip = Clip();
        src.volume = volumeMultiplier;
        src.pitch = pitch;
        src.spatialBlend = 1f;
        src.Play();
        Destroy(go, src.clip.length / Mathf.Max(0.1f, Mathf.Abs(pitch)) + 0.1f);
        return src;
    }

    static AudioClip Clip()
    {
        if (_clip != null) return _clip;
        int n = 44100 / 5;
        float[] data = new float[n];
        System.Random rnd = new System.Random(7);
        for (int i = 0; i < n; i++)
            data[i] = (float)(rnd.NextDouble() * 2.0 - 1.0) * Mathf.Exp(-i / (n * 0.15f));
        _clip = AudioClip.Create("SoundPlayerShot", n, 1, 44100, false);
        _clip.SetData(data, 0);
        return _clip;
    }
}
