/*
 * Builds a fixed table of named explosion patterns once, when the class is first used, and shares
 * it through a static field. Each ExplosionData pairs a name and a GUI texture path with a list of
 * ExplosionDataBurst entries, and each burst is built from two floats, two Vector2 values, a
 * prefab path and a ForceMode. Burst counts are two for the vertical and horizontal patterns, four
 * for Kriz-Kroz and eight for Pinwheel, and each Wave variant adds one more. In every burst the
 * first Vector2 is 0.25 along its direction, or 0.15 per axis for Pinwheel diagonals, and the
 * second holds the matching direction in components of -1, 0 or 1. GetExplosionNames reads the
 * table in order, so name positions line up with entry positions.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Declared abstract and given only static members, so it is never instantiated; callers reach the
/// table and the helper through the class name.
/// </summary>
public abstract class ExplosionDataManager
{
    /// <summary>
    /// Eight entries, in this order: Vertplosion, Kriz-Kroz, Pinwheel, Horboraza, then a Wave
    /// variant of each in the same order. The plain patterns use only the blast_mock_flash prefab.
    /// Each Wave variant starts with an extra burst whose Vector2 values are both zero and which
    /// uses shock_wave_master, then repeats its plain twin's vector pairs with wave_ripple. The
    /// first float is 10 everywhere except Pinwheel (5) and WavePinwheel (20); the second float is
    /// 0 and the ForceMode is Impulse in every burst.
    /// </summary>
    public static List<ExplosionData> EXPLOSION_DATA = new List<ExplosionData>
    {
        new ExplosionData(
            "Vertplosion",
            "Textures/GUI/type_vertical",
            new List<ExplosionDataBurst>
            {
                new ExplosionDataBurst(10f, 0f, new Vector2(0f, 0.25f), new Vector2(0f, 1f), "Prefabs/Playfield/Explosions/blast_mock_flash", ForceMode.Impulse),
                new ExplosionDataBurst(10f, 0f, new Vector2(0f, -0.25f), new Vector2(0f, -1f), "Prefabs/Playfield/Explosions/blast_mock_flash", ForceMode.Impulse)
            }),
        new ExplosionData(
            "Kriz-Kroz",
            "Textures/GUI/type_x",
            new List<ExplosionDataBurst>
            {
                new ExplosionDataBurst(10f, 0f, new Vector2(0.25f, 0.25f), new Vector2(1f, 1f), "Prefabs/Playfield/Explosions/blast_mock_flash", ForceMode.Impulse),
                new ExplosionDataBurst(10f, 0f, new Vector2(-0.25f, -0.25f), new Vector2(-1f, -1f), "Prefabs/Playfield/Explosions/blast_mock_flash", ForceMode.Impulse),
                new ExplosionDataBurst(10f, 0f, new Vector2(0.25f, -0.25f), new Vector2(1f, -1f), "Prefabs/Playfield/Explosions/blast_mock_flash", ForceMode.Impulse),
                new ExplosionDataBurst(10f, 0f, new Vector2(-0.25f, 0.25f), new Vector2(-1f, 1f), "Prefabs/Playfield/Explosions/blast_mock_flash", ForceMode.Impulse)
            }),
        new ExplosionData(
            "Pinwheel",
            "Textures/GUI/type_pinwheel",
            new List<ExplosionDataBurst>
            {
                new ExplosionDataBurst(5f, 0f, new Vector2(0f, 0.25f), new Vector2(0f, 1f), "Prefabs/Playfield/Explosions/blast_mock_flash", ForceMode.Impulse),
                new ExplosionDataBurst(5f, 0f, new Vector2(0.15f, 0.15f), new Vector2(1f, 1f), "Prefabs/Playfield/Explosions/blast_mock_flash", ForceMode.Impulse),
                new ExplosionDataBurst(5f, 0f, new Vector2(0.25f, 0f), new Vector2(1f, 0f), "Prefabs/Playfield/Explosions/blast_mock_flash", ForceMode.Impulse),
                new ExplosionDataBurst(5f, 0f, new Vector2(0.15f, -0.15f), new Vector2(1f, -1f), "Prefabs/Playfield/Explosions/blast_mock_flash", ForceMode.Impulse),
                new ExplosionDataBurst(5f, 0f, new Vector2(0f, -0.25f), new Vector2(0f, -1f), "Prefabs/Playfield/Explosions/blast_mock_flash", ForceMode.Impulse),
                new ExplosionDataBurst(5f, 0f, new Vector2(-0.15f, -0.15f), new Vector2(-1f, -1f), "Prefabs/Playfield/Explosions/blast_mock_flash", ForceMode.Impulse),
                new ExplosionDataBurst(5f, 0f, new Vector2(-0.25f, 0f), new Vector2(-1f, 0f), "Prefabs/Playfield/Explosions/blast_mock_flash", ForceMode.Impulse),
                new ExplosionDataBurst(5f, 0f, new Vector2(-0.15f, 0.15f), new Vector2(-1f, 1f), "Prefabs/Playfield/Explosions/blast_mock_flash", ForceMode.Impulse)
            }),
        new ExplosionData(
            "Horboraza",
            "Textures/GUI/type_horizontal",
            new List<ExplosionDataBurst>
            {
                new ExplosionDataBurst(10f, 0f, new Vector2(0.25f, 0f), new Vector2(1f, 0f), "Prefabs/Playfield/Explosions/blast_mock_flash", ForceMode.Impulse),
                new ExplosionDataBurst(10f, 0f, new Vector2(-0.25f, 0f), new Vector2(-1f, 0f), "Prefabs/Playfield/Explosions/blast_mock_flash", ForceMode.Impulse)
            }),
        new ExplosionData(
            "WaveVertplosion",
            "Textures/GUI/type_vertical",
            new List<ExplosionDataBurst>
            {
                new ExplosionDataBurst(10f, 0f, new Vector2(0f, 0f), new Vector2(0f, 0f), "Prefabs/Playfield/Explosions/shock_wave_master", ForceMode.Impulse),
                new ExplosionDataBurst(10f, 0f, new Vector2(0f, 0.25f), new Vector2(0f, 1f), "Prefabs/Playfield/Explosions/wave_ripple", ForceMode.Impulse),
                new ExplosionDataBurst(10f, 0f, new Vector2(0f, -0.25f), new Vector2(0f, -1f), "Prefabs/Playfield/Explosions/wave_ripple", ForceMode.Impulse)
            }),
        new ExplosionData(
            "WaveKriz-Kroz",
            "Textures/GUI/type_x",
            new List<ExplosionDataBurst>
            {
                new ExplosionDataBurst(10f, 0f, new Vector2(0f, 0f), new Vector2(0f, 0f), "Prefabs/Playfield/Explosions/shock_wave_master", ForceMode.Impulse),
                new ExplosionDataBurst(10f, 0f, new Vector2(0.25f, 0.25f), new Vector2(1f, 1f), "Prefabs/Playfield/Explosions/wave_ripple", ForceMode.Impulse),
                new ExplosionDataBurst(10f, 0f, new Vector2(-0.25f, -0.25f), new Vector2(-1f, -1f), "Prefabs/Playfield/Explosions/wave_ripple", ForceMode.Impulse),
                new ExplosionDataBurst(10f, 0f, new Vector2(0.25f, -0.25f), new Vector2(1f, -1f), "Prefabs/Playfield/Explosions/wave_ripple", ForceMode.Impulse),
                new ExplosionDataBurst(10f, 0f, new Vector2(-0.25f, 0.25f), new Vector2(-1f, 1f), "Prefabs/Playfield/Explosions/wave_ripple", ForceMode.Impulse)
            }),
        new ExplosionData(
            "WavePinwheel",
            "Textures/GUI/type_pinwheel",
            new List<ExplosionDataBurst>
            {
                new ExplosionDataBurst(20f, 0f, new Vector2(0f, 0f), new Vector2(0f, 0f), "Prefabs/Playfield/Explosions/shock_wave_master", ForceMode.Impulse),
                new ExplosionDataBurst(20f, 0f, new Vector2(0f, 0.25f), new Vector2(0f, 1f), "Prefabs/Playfield/Explosions/wave_ripple", ForceMode.Impulse),
                new ExplosionDataBurst(20f, 0f, new Vector2(0.15f, 0.15f), new Vector2(1f, 1f), "Prefabs/Playfield/Explosions/wave_ripple", ForceMode.Impulse),
                new ExplosionDataBurst(20f, 0f, new Vector2(0.25f, 0f), new Vector2(1f, 0f), "Prefabs/Playfield/Explosions/wave_ripple", ForceMode.Impulse),
                new ExplosionDataBurst(20f, 0f, new Vector2(0.15f, -0.15f), new Vector2(1f, -1f), "Prefabs/Playfield/Explosions/wave_ripple", ForceMode.Impulse),
                new ExplosionDataBurst(20f, 0f, new Vector2(0f, -0.25f), new Vector2(0f, -1f), "Prefabs/Playfield/Explosions/wave_ripple", ForceMode.Impulse),
                new ExplosionDataBurst(20f, 0f, new Vector2(-0.15f, -0.15f), new Vector2(-1f, -1f), "Prefabs/Playfield/Explosions/wave_ripple", ForceMode.Impulse),
                new ExplosionDataBurst(20f, 0f, new Vector2(-0.25f, 0f), new Vector2(-1f, 0f), "Prefabs/Playfield/Explosions/wave_ripple", ForceMode.Impulse),
                new ExplosionDataBurst(20f, 0f, new Vector2(-0.15f, 0.15f), new Vector2(-1f, 1f), "Prefabs/Playfield/Explosions/wave_ripple", ForceMode.Impulse)
            }),
        new ExplosionData(
            "WaveHorboraza",
            "Textures/GUI/type_horizontal",
            new List<ExplosionDataBurst>
            {
                new ExplosionDataBurst(10f, 0f, new Vector2(0f, 0f), new Vector2(0f, 0f), "Prefabs/Playfield/Explosions/shock_wave_master", ForceMode.Impulse),
                new ExplosionDataBurst(10f, 0f, new Vector2(0.25f, 0f), new Vector2(1f, 0f), "Prefabs/Playfield/Explosions/wave_ripple", ForceMode.Impulse),
                new ExplosionDataBurst(10f, 0f, new Vector2(-0.25f, 0f), new Vector2(-1f, 0f), "Prefabs/Playfield/Explosions/wave_ripple", ForceMode.Impulse)
            })
    };

    /// <summary>
    /// Builds a new list on every call by walking EXPLOSION_DATA once, so the result holds one name
    /// per entry in table order (Vertplosion first, WaveHorboraza eighth), and changing the
    /// returned list does not touch the table.
    /// </summary>
    public static List<string> GetExplosionNames()
    {
        List<string> list = new List<string>();
        // ForEach visits the entries in list order, which keeps index i of the result matched to
        // EXPLOSION_DATA[i].
        EXPLOSION_DATA.ForEach(test => list.Add(test.Name));
        return list;
    }
}
