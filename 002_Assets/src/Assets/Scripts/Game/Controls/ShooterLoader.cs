/*
 * Builds shooter GameObjects from Resources prefabs and dresses them. Every loader except the
 * playfield one instantiates a prefab and swaps its Frame and Other shaders to the device's
 * quality tier through UpdateModelBasedOnSettings. It then asks ShooterData, through callbacks,
 * for opened and closed materials and a frame color, and passes them to ApplyMaterials and
 * ApplyFrameColor. The open-shooter loaders can also start a named animation on the model's
 * OpenShooterController, either at once or after a delay. Results come back through callbacks as
 * null when data or a prefab is missing, so callers must handle a null model.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Loads shooter models, optionally plays a starting animation, and applies their materials, frame color and quality-dependent shaders.
/// </summary>
public static class ShooterLoader
{
    /// <summary>
    /// Instantiates the fixed closed-shooter prefab at the origin and applies only the closed
    /// material, to the SphereParts renderers; opened is null, so BodyParts are left as they are.
    /// result runs inside the closed-material callback. The frame color request is started just
    /// before result, so if that request answers later, the model is handed back before its frame
    /// is tinted.
    /// </summary>
    public static void LoadClosedShooter(ShooterData data, Callback<GameObject> result)
    {
        if (data == null)
        {
            Debug.LogWarning("Shooter data passed in is null!");
            if (result != null)
            {
                result(null);
            }

            return;
        }

        Object shooterPrefab = Resources.Load<GameObject>("Prefabs/ClosedShooter");
        if (shooterPrefab != null)
        {
            GameObject model = (GameObject)GameObject.Instantiate(shooterPrefab, Vector3.zero, Quaternion.identity);
            // Runs before any material is applied, so materials that ApplyMaterials puts in later
            // do not go through the quality shader swap.
            UpdateModelBasedOnSettings(model);
            data.GetClosedMaterial(delegate(Material mat)
            {
                ApplyMaterials(model, null, mat);

                data.GetFrameColor(delegate(Color col)
                    {
                        ApplyFrameColor(model, col);
                    });

                if (result != null)
                {
                    result(model);
                }
            });
        }
        else
        {
            Debug.LogWarning("Closed shooter prefab does not exist!");
            if (result != null)
            {
                result(null);
            }
        }
    }

    /// <summary>
    /// Only spawns the playfield prefab at the given pose. data is checked for null but not
    /// otherwise used, and no quality shaders, materials or colors are applied. Returns null when
    /// data or the prefab is missing.
    /// </summary>
    public static GameObject LoadPlayfieldClosedShooter(ShooterData data, Vector3 position, Quaternion rotation)
    {
        if (data == null)
        {
            Debug.LogWarning("Shooter data passed in is null!");
            return null;
        }

        Object shooterPrefab = Resources.Load<GameObject>("Prefabs/Playfield/Shooter");
        if (shooterPrefab != null)
        {
            return (GameObject)GameObject.Instantiate(shooterPrefab, position, rotation);
        }

        Debug.LogWarning("Closed shooter prefab does not exist!");
        return null;
    }

    /// <summary>
    /// Loads the open-shooter model synchronously and starts its optional animation before any
    /// materials arrive. The closed material (SphereParts) and the opened material (BodyParts) are
    /// then applied in two independent callbacks. result is called from the opened-material
    /// callback only, so it does not wait on the closed material or the frame color.
    /// </summary>
    public static void LoadShooterAnimation(ShooterData data, Callback<GameObject> result, string startingAnim = null, float delay = 0.5f)
    {
        if (data == null)
        {
            Debug.LogError("ShooterData not provided to LoadShooterAnimation().");
            if (result != null)
            {
                result(null);
            }

            return;
        }

        // The model is looked up by data.ModelName under the same folder LoadShooterAsync uses.
        Object modelPrefab = Resources.Load<GameObject>("Models/OpenShooters/" + data.ModelName);
        if (modelPrefab != null)
        {
            GameObject model = (GameObject)GameObject.Instantiate(modelPrefab, Vector3.zero, Quaternion.identity);
            UpdateModelBasedOnSettings(model);

            // Naming delay skips the optional onFinish parameter, so the animation does not hold
            // back result. An empty startingAnim or a missing controller makes this do nothing.
            PlayStartingAnim(model.GetComponent<OpenShooterController>(), startingAnim, delay: delay);

            data.GetClosedMaterial(delegate(Material mat)
                {
                    ApplyMaterials(model, null, mat);
                });

            data.GetOpenedMaterial(delegate(Material mat)
                {
                    ApplyMaterials(model, mat, null);

                    data.GetFrameColor(delegate(Color col)
                        {
                            ApplyFrameColor(model, col);
                        });

                    if (result != null)
                    {
                        result(model);
                    }
                });
        }
        else
        {
            Debug.LogWarning("Model for " + data.ItemId + " cannot be found!");

            if (result != null)
            {
                result(null);
            }
        }
    }

    /// <summary>
    /// Loads the same model with Resources.LoadAsync and waits for it in a coroutine through
    /// WaitForRequest. It then chains the opened material, the closed material and the starting
    /// animation, so onFinish gets the model only after both materials are applied. For Transform,
    /// it also waits until the controller reports that animation done. onFinish is required: it is
    /// called directly on every path.
    /// </summary>
    public static void LoadShooterAsync(ShooterData data, Callback<GameObject> onFinish, string startingAnim = null, float delay = 0.5f)
    {
        if (data == null)
        {
            Debug.LogWarning("Shooter data passed into LoadShooterAsync is null!");
            onFinish(null);
            return;
        }

        ResourceRequest request = Resources.LoadAsync<GameObject>("Models/OpenShooters/" + data.ModelName);
        CoroutineSlave.Begin(WaitForRequest(request, delegate
                {
                    // asset is null when no prefab exists at the path, and that case is reported
                    // as a missing model.
                    if (request != null && request.asset != null)
                    {
                        var model = (GameObject)GameObject.Instantiate(request.asset);
                        if (model == null)
                        {
                            Debug.LogError("Shooter model failed to instantiate!");
                            onFinish(null);
                            return;
                        }

                        UpdateModelBasedOnSettings(model);

                        // The callbacks are nested so both materials are known before
                        // ApplyMaterials runs once with the pair.
                        data.GetOpenedMaterial(delegate(Material opened)
                            {
                                data.GetClosedMaterial(delegate(Material closed)
                                    {
                                        ApplyMaterials(model, opened, closed);

                                        data.GetFrameColor(delegate(Color col)
                                            {
                                                ApplyFrameColor(model, col);
                                            });

                                        OpenShooterController cont = model.GetComponent<OpenShooterController>();
                                        // With a named animation and a nonzero delay, the model is
                                        // returned only after the delayed play call has run.
                                        PlayStartingAnim(cont, startingAnim, delegate
                                            {
                                                onFinish(model);
                                            }, delay);
                                    });
                            });
                    }
                    else
                    {
                        Debug.LogWarning("Model for " + data.ItemId + " cannot be found!");
                        onFinish(null);
                    }
                }));
    }

    /// <summary>
    /// Same material and animation chain as LoadShooterAsync, but for a request the caller already
    /// started. asset is read at once, with no wait on the request. A null data, request or asset
    /// sends onFinish(null).
    /// </summary>
    public static void LoadShooterFromData(ShooterData data, Callback<GameObject> onFinish, ResourceRequest shooterLoad, string startingAnim = null, float delay = 0.5f)
    {
        if (data != null && shooterLoad != null && shooterLoad.asset != null)
        {
            GameObject model = (GameObject)GameObject.Instantiate(shooterLoad.asset);

            UpdateModelBasedOnSettings(model);

            data.GetOpenedMaterial(delegate(Material opened)
                {
                    data.GetClosedMaterial(delegate(Material closed)
                        {
                            ApplyMaterials(model, opened, closed);

                            data.GetFrameColor(delegate(Color col)
                                {
                                    ApplyFrameColor(model, col);
                                });

                            OpenShooterController cont = model.GetComponent<OpenShooterController>();
                            PlayStartingAnim(cont, startingAnim, delegate
                                {
                                    onFinish(model);
                                }, delay);
                        });
                });
        }
        else
        {
            // ItemId is read only when data is non-null, so the message can also be built for
            // missing data.
            Debug.LogWarning("Model for " + (data != null ? data.ItemId.ToString() : "null") + " cannot be found!");
            onFinish(null);
        }
    }

    /// <summary>
    /// Nil resolves to DeviceQualityManager.GetShaderQuality, and High leaves the model untouched.
    /// At Medium or Low, any shader whose name contains Frame or Other is replaced by the matching
    /// Shooter variant. Example: at Low, a material on Shooter/Frame gets Shooter/FrameLow, and one
    /// on Shooter/Other gets Shooter/OtherLow.
    /// </summary>
    public static void UpdateModelBasedOnSettings(GameObject root, DeviceQualityManager.Quality qualityOverride = DeviceQualityManager.Quality.Nil)
    {
        if (qualityOverride == DeviceQualityManager.Quality.Nil)
        {
            qualityOverride = DeviceQualityManager.GetShaderQuality;
        }

        if (qualityOverride == DeviceQualityManager.Quality.High)
        {
            return;
        }

        Renderer[] renderers = root.GetComponentsInChildren<Renderer>();

        foreach (Renderer rend in renderers)
        {
            bool isModified = false;
            // Renderer.materials returns per-renderer material instances, so shader swaps affect
            // only this model. The array is written back only when a slot changed.
            Material[] mats = rend.materials;

            for (int i = 0; i < mats.Length; i++)
            {
                if (mats[i] == null)
                {
                    continue;
                }

                if (mats[i].shader == null)
                {
                    continue;
                }

                // Frame is tested before Other, so a shader name containing both gets a Frame
                // variant.
                if (mats[i].shader.name.Contains("Frame"))
                {
                    switch (qualityOverride)
                    {
                        case DeviceQualityManager.Quality.Medium:
                            mats[i].shader = Shader.Find("Shooter/FrameMedium");
                            isModified = true;
                            break;
                        case DeviceQualityManager.Quality.Low:
                            mats[i].shader = Shader.Find("Shooter/FrameLow");
                            isModified = true;
                            break;
                        case DeviceQualityManager.Quality.High:
                        default:
                            mats[i].shader = Shader.Find("Shooter/Frame");
                            isModified = true;
                            break;
                    }
                }
                else if (mats[i].shader.name.Contains("Other"))
                {
                    switch (qualityOverride)
                    {
                        case DeviceQualityManager.Quality.Medium:
                            mats[i].shader = Shader.Find("Shooter/OtherMedium");
                            isModified = true;
                            break;
                        case DeviceQualityManager.Quality.Low:
                            mats[i].shader = Shader.Find("Shooter/OtherLow");
                            isModified = true;
                            break;
                        case DeviceQualityManager.Quality.High:
                        default:
                            mats[i].shader = Shader.Find("Shooter/Other");
                            isModified = true;
                            break;
                    }
                }
            }

            if (isModified)
            {
                rend.materials = mats;
            }
        }
    }

    /// <summary>
    /// Maps the animation name to a controller call. With an empty name or a null controller,
    /// onFinish runs at once. Otherwise the call runs now when delay is about zero, or later
    /// through CoroutineSlave.Delay. A name outside the five cases clears callbacks, plays nothing
    /// and never calls onFinish.
    /// </summary>
    private static void PlayStartingAnim(OpenShooterController cont, string animation, Callback onFinish = null, float delay = 0.5f)
    {
        if (string.IsNullOrEmpty(animation) || cont == null)
        {
            if (onFinish != null)
            {
                onFinish();
            }

            return;
        }

        Callback cb = delegate
            {
                // Checked again inside the callback because the controller can be destroyed during
                // the delay; Unity's null comparison treats a destroyed component as null.
                if (cont == null)
                {
                    Debug.LogWarning("OpenShooterController is currently null!");
                    if (onFinish != null)
                    {
                        onFinish();
                    }

                    return;
                }

                cont.ClearCallbacks();
                switch (animation)
                {
                    case "Idle":
                        cont.PlayIdle();
                        if (onFinish != null)
                        {
                            onFinish();
                        }

                        break;
                    case "Transform":
                        // Transform is the only case that hands onFinish to the controller, so
                        // completion waits for the controller to call it.
                        cont.PlayTransform(onFinish, true);
                        break;
                    case "ReverseTransform":
                        cont.PlayReverseTransform();
                        if (onFinish != null)
                        {
                            onFinish();
                        }

                        break;
                    case "Victory":
                        cont.PlayVictory();
                        if (onFinish != null)
                        {
                            onFinish();
                        }

                        break;
                    case "Landing":
                        cont.PlayLanding(null);
                        if (onFinish != null)
                        {
                            onFinish();
                        }

                        break;
                }
            };

        // Approximately treats tiny delays as zero, so delay 0 plays the animation synchronously
        // inside this call.
        if (Mathf.Approximately(delay, 0f))
        {
            cb();
        }
        else
        {
            CoroutineSlave.Delay(((Callback)cb).Invoke, delay);
        }
    }

    /// <summary>
    /// Yielding a ResourceRequest suspends the coroutine until the async load is done, then
    /// onFinish runs once.
    /// </summary>
    private static IEnumerator WaitForRequest(ResourceRequest request, Callback onFinish)
    {
        yield return request;

        if (onFinish != null)
        {
            onFinish();
        }
    }

    /// <summary>
    /// Fills placeholder slots: on BodyParts-tagged renderers with opened, and on
    /// SphereParts-tagged renderers with closed. A slot counts as a placeholder when it is empty,
    /// its name contains Default, or its shader name contains Standard. A null material skips its
    /// whole group, so callers can apply one side at a time. Whole sharedMaterials arrays are
    /// assigned, so slots receive the given material objects themselves.
    /// </summary>
    public static void ApplyMaterials(GameObject root, Material opened, Material closed)
    {
        if (root == null)
        {
            return;
        }

        if (opened != null)
        {
            var bodyParts = root.GetTaggedInChildren<Renderer>("BodyParts");
            foreach (Renderer rend in bodyParts)
            {
                bool isModified = false;
                Material[] materials = rend.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    // Null is checked first so name and shader are never read on an empty slot.
                    // After replacement a slot holds the data material, so a later call changes it
                    // again only if that material matches the test.
                    if (materials[i] == null || materials[i].name.Contains("Default") || materials[i].shader.name.Contains("Standard"))
                    {
                        materials[i] = opened;
                        isModified = true;
                    }
                }

                if (isModified)
                {
                    rend.sharedMaterials = materials;
                }
            }
        }

        if (closed != null)
        {
            var sphereParts = root.GetTaggedInChildren<Renderer>("SphereParts");
            foreach (Renderer rend in sphereParts)
            {
                bool isModified = false;
                Material[] materials = rend.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] == null || materials[i].name.Contains("Default") || materials[i].shader.name.Contains("Standard"))
                    {
                        materials[i] = closed;
                        isModified = true;
                    }
                }

                if (isModified)
                {
                    rend.sharedMaterials = materials;
                }
            }
        }
    }

    /// <summary>
    /// Sets _Color on each material whose shader name contains Frame, but only on
    /// SkinnedMeshRenderers. Reading materials gives per-renderer instances, so the tint stays on
    /// this model.
    /// </summary>
    public static void ApplyFrameColor(GameObject root, Color frameColor)
    {
        if (root == null)
        {
            return;
        }

        SkinnedMeshRenderer[] rends = root.GetComponentsInChildren<SkinnedMeshRenderer>();
        foreach (SkinnedMeshRenderer rend in rends)
        {
            bool isModified = false;
            Material[] materials = rend.materials;
            for (int i = 0; i < materials.Length; i++)
            {
                if (materials[i].shader.name.Contains("Frame"))
                {
                    materials[i].SetColor("_Color", frameColor);
                    isModified = true;
                }
            }

            if (isModified)
            {
                rend.materials = materials;
            }
        }
    }

    /// <summary>
    /// Gives the texture to every material under root that has no main texture and leaves textured
    /// materials alone. A null texture is logged and nothing changes.
    /// </summary>
    public static void ApplySpecialTexture(GameObject root, Texture specialTexture)
    {
        if (specialTexture == null)
        {
            Debug.LogError("specialTexture is null!");
            return;
        }

        Renderer[] rends = root.GetComponentsInChildren<Renderer>();
        foreach (Renderer rend in rends)
        {
            bool isModified = false;
            Material[] materials = rend.materials;
            for (int i = 0; i < materials.Length; i++)
            {
                if (materials[i].mainTexture == null)
                {
                    materials[i].mainTexture = specialTexture;
                    isModified = true;
                }
            }

            if (isModified)
            {
                rend.materials = materials;
            }
        }
    }

    /// <summary>
    /// Same fill as ApplySpecialTexture, but returns the renderers it changed. Returns null for a
    /// null texture and an empty array when every material already had a texture.
    /// </summary>
    public static Renderer[] ApplySpecialTextureOnMat(GameObject root, Texture specialTexture)
    {
        if (specialTexture == null)
        {
            return null;
        }

        List<Renderer> rendToSet = new List<Renderer>();
        Renderer[] rends = root.GetComponentsInChildren<Renderer>();
        foreach (Renderer rend in rends)
        {
            bool isModified = false;
            Material[] materials = rend.materials;
            for (int i = 0; i < materials.Length; i++)
            {
                if (materials[i].mainTexture == null)
                {
                    materials[i].mainTexture = specialTexture;
                    // Keeps a renderer listed once, even when several of its slots were filled.
                    if (!rendToSet.Contains(rend))
                    {
                        rendToSet.Add(rend);
                    }

                    isModified = true;
                }
            }

            if (isModified)
            {
                rend.materials = materials;
            }
        }

        return rendToSet.ToArray();
    }
}
