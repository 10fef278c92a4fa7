using UnityEngine;

/// <summary>
/// This class handles initializing and rotating the player globe found in the matchup screen.
/// </summary>
public class MatchupGlobeRotator : CBaseComponent
{
    /// <summary>
    /// Degrees per second. The sign in Update sets the spin direction.
    /// </summary>
    private const float ROTATION_SPEED = 2f;

    // Values for the globe's specular hightlighting.
    public Color SpecularColor = new Color(0.1f, 0.1f, 0.1f, 1f);
    public float Shininess = 0.4f;


    private void Start()
    {
        // Update to the current day/night cycle position, based on the offset between local time and UTC.
        System.DateTime utcNow = System.DateTime.UtcNow;
        System.DateTime localNow = System.DateTime.Now;
        System.TimeSpan diffNow = localNow - utcNow;

        // Degrees into 24hrs
        float nowPercent = (float)(360d * (diffNow.TotalHours / 24d));
        // World rotation Z is tilt toward the sun
        GetCachedComponent<Transform>().localRotation = Quaternion.Euler(-5.6f, nowPercent, 41.58001f);
    }

    private void Update()
    {
        // Scaling by smoothDeltaTime keeps the spin at 2 degrees per second whatever the frame
        // rate.
        GetCachedComponent<Transform>().Rotate(0f, ROTATION_SPEED * -Time.smoothDeltaTime, 0f);
    }

    // Initializes the globe with the correct textures, tint, and emission amount.
    public void InitializeGlobe(string globeTextureName, Color tint, Color emission)
    {
        // Load in the textures
        Texture2D diffuse = Resources.Load<Texture2D>("Textures/GUI/" + globeTextureName + "_texture");
        // Resources.Load returns null if a texture with this name and suffix is missing.
        Texture2D emissive = Resources.Load<Texture2D>("Textures/GUI/" + globeTextureName + "_emission");

        // Verify the quality of the device and set the shader accordingly.
        Shader globeShader = null;
        switch (DeviceQualityManager.GetShaderQuality)
        {
            case DeviceQualityManager.Quality.High:
            case DeviceQualityManager.Quality.Medium:
                globeShader = Shader.Find("Globe/High");
                break;
            // Any quality other than High or Medium uses the low shader.
            default:
            case DeviceQualityManager.Quality.Low:
                globeShader = Shader.Find("Globe/Low");
                break;
        }

        // Generate the material and assign it.
        Material globeMat = new Material(globeShader);

        // Assign the specular values.
        if (globeMat.HasProperty("_Shininess"))
        {
            globeMat.SetFloat("_Shininess", Shininess);
        }
        if (globeMat.HasProperty("_SpecColor"))
        {
            globeMat.SetColor("_SpecColor", SpecularColor);
        }

        // Assign the main color for the texture, as well as the texture itself.
        if (globeMat.HasProperty("_Color"))
        {
            globeMat.SetColor("_Color", tint);
        }
        if (globeMat.HasProperty("_MainTex"))
        {
            globeMat.SetTexture("_MainTex", diffuse);
        }

        if (globeMat.HasProperty("_IllumColor"))
        {
            globeMat.SetColor("_IllumColor", emission);
        }
        if (globeMat.HasProperty("_Illum"))
        {
            globeMat.SetTexture("_Illum", emissive);
        }

        // Assign the material to the globe's renderer.
        GetCachedComponent<Renderer>().material = globeMat;
    }
}
