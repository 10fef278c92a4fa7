/*
 * Edits one material look of a shooter at three quality levels; IsOpenMaterial selects whether
 * that look is the opened or the closed one. Initialize creates the High, Medium and Low materials
 * from shaders chosen by the crystal flag. It also stages the look's JSON and three textures by
 * copying them from the shooter's data folder into ShooterEditor.StagingArea, then fills the
 * controls. Most callbacks then edit the shared MatData or replace a staged texture file, and call
 * ApplyToMaterial to push the result onto all three materials. MatData's number and color
 * properties read and write fields of the staged JSON, which WriteJSON saves back to its file.
 */
using UnityEngine;
using System.IO;
using Ionic.Zip;
using System;
using System.Collections.Generic;

namespace StandaloneEditor
{
	public class ShooterMaterialWindow : CBaseComponent
	{
		public bool IsOpenMaterial;
		
		[Space(10)]
		public UISlider ShininessSlider;
		
		[Space(5)]
		public UISlider HeightSlider;
		
		[Space(5)]
		public UI2DSprite ColorSample;
		
		[Space(5)]
		public UITexture MainTexPreview;
		public UITexture HeightTexPreview;
		public UITexture EmissionTexPreview;

        [Space(10)]
        public UIWidget StandardOnlyWidget;
        public UIWidget CrystalOnlyWidget;

        [Space(5)]
        public UISlider ReflectionSlider;
        public UISlider LightingSlider;
        public UISlider EmissionSlider;

		/// <summary>
		/// Picks which of the three materials serves a given device quality; any value other than
		/// High, Medium or Low falls back to the High material.
		/// </summary>
		public Material MatForQuality(DeviceQualityManager.Quality quality)
		{
			switch (quality)
			{
				case DeviceQualityManager.Quality.High: 	
				return MatHigh;
				
				case DeviceQualityManager.Quality.Medium:  	
				return MatMedium;
				
				case DeviceQualityManager.Quality.Low:
				return MatLow;
				
				default:
				return MatHigh;
			}
		}
		
		/// <summary>
		/// These stay null until Initialize runs, and the callbacks pass all three to
		/// ApplyToMaterial, which calls methods on each one.
		/// </summary>
		public Material MatHigh { get; private set; }
		public Material MatMedium { get; private set; }
		public Material MatLow { get; private set; }
		
		/// <summary>
		/// MatData is a struct, so the MaterialData property returns a copy. The callbacks
		/// therefore assign through m_MaterialData, because assigning through the property would
		/// only change that copy.
		/// </summary>
		MatData m_MaterialData = new MatData();
		public MatData MaterialData { get { return m_MaterialData; } }
		
		public void Initialize(ShooterData shooter)
		{
			// Get current material properties from JSON data
            MatHigh = new Material(Shader.Find("Shooter/" + (shooter.IsCrystal ? "Crystal" : "Body")));
            MatMedium = new Material(Shader.Find("Shooter/" + (shooter.IsCrystal ? "Crystal" : "BodyMedium")));
            MatLow = new Material(Shader.Find("Shooter/" + (shooter.IsCrystal ? "Crystal" : "BodyLow")));
            
			// Look prefixes every staged file name, so the opened and closed windows keep separate
			// files in the same staging folder, e.g. opened-mat.json and closed-mat.json.
			string Look = IsOpenMaterial ? "opened" : "closed";
			
			// Each asset is staged only when it is not already loaded, so calling Initialize again
			// keeps the edits already made in the staging area. A copy overwrites any earlier
			// staged file of the same name.
			if (m_MaterialData.JSON == null || m_MaterialData.JSON.Asset == null)
			{
				if (File.Exists(shooter.DataPath + "/" + Look + "-mat.json"))
				{
					File.Copy(shooter.DataPath + "/" + Look + "-mat.json", ShooterEditor.StagingArea + Look + "-mat.json", true);
				}
				else
				{
					Debug.LogWarning("No JSON found at " + shooter.DataPath + "/" + Look + "-mat.json");
					// With no source JSON an empty JSON object is written, so every MatData
					// property returns the default given in its getter until it is set.
					File.WriteAllText(ShooterEditor.StagingArea + Look + "-mat.json", JSONObject.obj.ToString(true));
				}
				m_MaterialData.JSON = new JsonRef(ShooterEditor.StagingArea + Look + "-mat.json");
			}
			
			if (m_MaterialData.Main == null || m_MaterialData.Main.Asset == null)
			{
                // A missing texture only produces a warning. The TextureRef still points at the
                // staging path, so a file picked later is copied to that same path.
                if (File.Exists(shooter.DataPath + "/" + Look + "_texture.jpg"))
				{
					File.Copy(shooter.DataPath + "/" + Look + "_texture.jpg", ShooterEditor.StagingArea + Look + "_texture.jpg", true);
				}
				else
				{
					Debug.LogWarning("No MainTex found at " + shooter.DataPath + "/" + Look + "_texture.jpg");
				}
				m_MaterialData.Main = new TextureRef(ShooterEditor.StagingArea + Look + "_texture.jpg");
				MainTexPreview.mainTexture = m_MaterialData.Main.Tex;
			}
			
			if (m_MaterialData.Height == null || m_MaterialData.Height.Asset == null)
			{
				if (File.Exists(shooter.DataPath + "/" + Look + "_height.jpg"))
				{
					File.Copy(shooter.DataPath + "/" + Look + "_height.jpg", ShooterEditor.StagingArea + Look + "_height.jpg", true);
				}
				else
				{
					Debug.LogWarning("No HeightTex found at " + shooter.DataPath + "/" + Look + "_height.jpg");
				}
				m_MaterialData.Height = new TextureRef(ShooterEditor.StagingArea + Look + "_height.jpg");
				HeightTexPreview.mainTexture = m_MaterialData.Height.Tex;
			}
			
			if (m_MaterialData.Emission == null || m_MaterialData.Emission.Asset == null)
			{
				if (File.Exists(shooter.DataPath + "/" + Look + "_emission.jpg"))
				{
					File.Copy(shooter.DataPath + "/" + Look + "_emission.jpg", ShooterEditor.StagingArea + Look + "_emission.jpg", true);
				}
				else
				{
					Debug.LogWarning("No EmissionTex found at " + shooter.DataPath + "/" + Look + "_emission.jpg");
				}
				m_MaterialData.Emission = new TextureRef(ShooterEditor.StagingArea + Look + "_emission.jpg");
				EmissionTexPreview.mainTexture = m_MaterialData.Emission.Tex;
			}
			
			// Init Controls
			ShininessSlider.value = m_MaterialData.Shininess;
			HeightSlider.value = m_MaterialData.HeightScale;
			ColorSample.color = m_MaterialData.EmissionColor;
            // Strengths are stored on a 0 to 3 scale while the sliders run from 0 to 1. They are
            // divided by 3 here and multiplied by 3 in the matching callbacks, so the default
            // emission strength of 1.5 shows as 0.5.
            ReflectionSlider.value = m_MaterialData.ReflectionStrength / 3f;
            LightingSlider.value = m_MaterialData.LightStrength / 3f;
            EmissionSlider.value = m_MaterialData.EmissionStrength / 3f;

            // Called last because it sets each material's shader from the crystal flag, shows the
            // matching widgets and applies MatData to all three materials.
            OnCrystalChange(shooter.IsCrystal);
		}
		
		#region Callbacks
		public void OnShininessChanged()
		{
			m_MaterialData.Shininess = UIProgressBar.current.value;
			m_MaterialData.ApplyToMaterial(MatHigh, MatMedium, MatLow);
		}
		
		public void OnHeightScaleChanged()
		{
			m_MaterialData.HeightScale = UIProgressBar.current.value;
			m_MaterialData.ApplyToMaterial(MatHigh, MatMedium, MatLow);
		}
		
		public void OnEmissionColorPressed()
		{
			// The color from before the picker opened is kept so that a cancelled pick can restore
			// it.
			Color prevEmission = m_MaterialData.EmissionColor;
			ColorPicker.SpawnPicker(prevEmission, 
			(Color colorChange) =>
			{
				m_MaterialData.EmissionColor = colorChange;
				// Live changes are reapplied only while the preview quality is not Low; the submit
				// handler below reapplies in every case.
				if (ShooterEditor.PreviewQuality != DeviceQualityManager.Quality.Low)
				{
					m_MaterialData.ApplyToMaterial(MatHigh, MatMedium, MatLow);
				}
				ColorSample.color = colorChange;
			}, 
			(Color? colorSubmit) =>
			{
				// A null submit means the pick was cancelled, so the saved color is put back on
				// both the data and the swatch.
				if (colorSubmit.HasValue)
				{
					m_MaterialData.EmissionColor = colorSubmit.Value;
					ColorSample.color = colorSubmit.Value;
				}
				else
				{
					m_MaterialData.EmissionColor = prevEmission;
					ColorSample.color = prevEmission;
				}
				m_MaterialData.ApplyToMaterial(MatHigh, MatMedium, MatLow);
			}, true).Background.cachedTransform.localPosition = new Vector3(-300, -250);
		}
		
		public void OnMainTexPressed()
		{
			// In UICamera, touch ID -1 is the left mouse button and -2 is the right. A left click
			// opens a file browser to replace the texture, and a right click opens a DELETE and
			// RELOAD menu.
			if (UICamera.currentTouchID == -1)
			{
				ShooterEditor.FileBrowser.Browser.heading = "Select " + (IsOpenMaterial ? "Opened" : "Closed") + " Main Texture";
				ShooterEditor.FileBrowser.GetFile(EditorTools.CyvavelDataPath, (string path) =>
				{
					if (!string.IsNullOrEmpty(path) && File.Exists(path))
					{
						// The chosen file is copied over the staged file rather than referenced. A
						// new TextureRef is then built so the texture is read again from that
						// path.
						File.Copy(path, MaterialData.Main.Path, true);
						m_MaterialData.Main = new TextureRef(m_MaterialData.Main.Path);
						m_MaterialData.ApplyToMaterial(MatHigh, MatMedium, MatLow);
						MainTexPreview.mainTexture = m_MaterialData.Main.Tex;
					}
				}, ".jpg");
			}
			else if (UICamera.currentTouchID == -2)
			{
				var contextDict = new Dictionary<string, Callback>();
				contextDict.Add("DELETE", () =>
				{
					if (File.Exists(m_MaterialData.Main.Path))
					{
						File.Delete(m_MaterialData.Main.Path);
					}
					// Clearing Asset also makes the next Initialize restage this texture from the
					// shooter's data folder, since Initialize checks for a null asset.
					m_MaterialData.Main.Asset = null;
					m_MaterialData.ApplyToMaterial(MatHigh, MatMedium, MatLow);
					MainTexPreview.mainTexture = m_MaterialData.Main.Tex;
				});
				contextDict.Add("RELOAD", () =>
				{
					// RELOAD re-reads the staged file from disk without copying anything over it.
					m_MaterialData.Main = new TextureRef(m_MaterialData.Main.Path);
					m_MaterialData.ApplyToMaterial(MatHigh, MatMedium, MatLow);
					MainTexPreview.mainTexture = m_MaterialData.Main.Tex;
				});
				ContextMenuPopup.Open(contextDict,  MainTexPreview.cachedTransform);
			}
		}
		
		public void OnHeightTexPressed()
		{
			// Same left-click and right-click handling as OnMainTexPressed, applied to the height
			// texture.
			if (UICamera.currentTouchID == -1)
			{
				ShooterEditor.FileBrowser.Browser.heading = "Select " + (IsOpenMaterial ? "Opened" : "Closed") + " Height Texture";
				ShooterEditor.FileBrowser.GetFile(EditorTools.CyvavelDataPath, (string path) =>
				{
					if (!string.IsNullOrEmpty(path) && File.Exists(path))
					{
						File.Copy(path, m_MaterialData.Height.Path, true);
						m_MaterialData.Height = new TextureRef(m_MaterialData.Height.Path);
						m_MaterialData.ApplyToMaterial(MatHigh, MatMedium, MatLow);
						HeightTexPreview.mainTexture = m_MaterialData.Height.Tex;
					}
				}, ".jpg");
			}
			else if (UICamera.currentTouchID == -2)
			{
				var contextDict = new Dictionary<string, Callback>();
				contextDict.Add("DELETE", () =>
				{
					if (File.Exists(m_MaterialData.Height.Path))
					{
						File.Delete(m_MaterialData.Height.Path);
					}
					m_MaterialData.Height.Asset = null;
					m_MaterialData.ApplyToMaterial(MatHigh, MatMedium, MatLow);
					HeightTexPreview.mainTexture = m_MaterialData.Height.Tex;
				});
				contextDict.Add("RELOAD", () =>
				{
					m_MaterialData.Height = new TextureRef(m_MaterialData.Height.Path);
					m_MaterialData.ApplyToMaterial(MatHigh, MatMedium, MatLow);
					HeightTexPreview.mainTexture = m_MaterialData.Height.Tex;
				});
				ContextMenuPopup.Open(contextDict, HeightTexPreview.cachedTransform);
			}
		}

        public void OnEmissionTexPressed()
        {
			// Same left-click and right-click handling as OnMainTexPressed, applied to the
			// emission texture.
			if (UICamera.currentTouchID == -1)
			{
				ShooterEditor.FileBrowser.Browser.heading = "Select " + (IsOpenMaterial ? "Opened" : "Closed") + " Emission Texture";
				ShooterEditor.FileBrowser.GetFile(EditorTools.CyvavelDataPath, (string path) =>
				{
					if (!string.IsNullOrEmpty(path) && File.Exists(path))
					{
						File.Copy(path, m_MaterialData.Emission.Path, true);
						m_MaterialData.Emission = new TextureRef(m_MaterialData.Emission.Path);
						m_MaterialData.ApplyToMaterial(MatHigh, MatMedium, MatLow);
						EmissionTexPreview.mainTexture = m_MaterialData.Emission.Tex;
					}
				}, ".jpg");
			}
			else if (UICamera.currentTouchID == -2)
			{
				var contextDict = new Dictionary<string, Callback>();
				contextDict.Add("DELETE", () =>
				{
					if (File.Exists(m_MaterialData.Emission.Path))
					{
						File.Delete(m_MaterialData.Emission.Path);
					}
					m_MaterialData.Emission.Asset = null;
					m_MaterialData.ApplyToMaterial(MatHigh, MatMedium, MatLow);
					EmissionTexPreview.mainTexture = m_MaterialData.Emission.Tex;
				});
				contextDict.Add("RELOAD", () =>
				{
					m_MaterialData.Emission = new TextureRef(m_MaterialData.Emission.Path);
					m_MaterialData.ApplyToMaterial(MatHigh, MatMedium, MatLow);
					EmissionTexPreview.mainTexture = m_MaterialData.Emission.Tex;
				});
				ContextMenuPopup.Open(contextDict, EmissionTexPreview.cachedTransform);
			}
        }

        public void OnReflectionStrengthChanged()
        {
            // The 0 to 1 slider maps onto a strength of 0 to 3, e.g. 0.25 gives 0.75; Initialize
            // divides by 3 to go the other way.
            m_MaterialData.ReflectionStrength = UIProgressBar.current.value * 3f;
            m_MaterialData.ApplyToMaterial(MatHigh, MatMedium, MatLow);
        }

        public void OnLightingStrengthChanged()
        {
            m_MaterialData.LightStrength = UIProgressBar.current.value * 3f;
            m_MaterialData.ApplyToMaterial(MatHigh, MatMedium, MatLow);
        }

        public void OnEmissionStrengthChanged()
        {
            m_MaterialData.EmissionStrength = UIProgressBar.current.value * 3f;
            m_MaterialData.ApplyToMaterial(MatHigh, MatMedium, MatLow);
        }
		
		public void OnAutoLoadPressed()
		{
			ShooterEditor.FileBrowser.Browser.heading = "Select Root Folder";
			ShooterEditor.FileBrowser.GetFolder(EditorTools.CyvavelDataPath, (string path) =>
			{
                if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
                {
					string mainPath, heightPath, emissionPath;
					
					// GetFiles lists only the files directly in the chosen folder, not those in
					// its subfolders.
					List<string> FilesInFolder = new List<string>(Directory.GetFiles(path));
					if (IsOpenMaterial)
					{
						// Opened textures are the files ending in _model_texture.jpg and its
						// height and emission counterparts. Find returns the first match, or null
						// when there is none, and the checks below skip a null.
						mainPath = FilesInFolder.Find(match => match.EndsWith("_model_texture.jpg"));
						heightPath = FilesInFolder.Find(match => match.EndsWith("_model_height.jpg"));
						emissionPath = FilesInFolder.Find(match => match.EndsWith("_model_emission.jpg"));
					}
					else
					{
						// Closed textures end in _texture.jpg and the like but must not contain
						// "model". Contains tests the full path returned by GetFiles, including
						// folder names.
						mainPath = FilesInFolder.Find(match => match.EndsWith("_texture.jpg") && !match.Contains("model"));
						heightPath = FilesInFolder.Find(match => match.EndsWith("_height.jpg") && !match.Contains("model"));
						emissionPath = FilesInFolder.Find(match => match.EndsWith("_emission.jpg") && !match.Contains("model"));
					}
					
					if (!string.IsNullOrEmpty(mainPath) && File.Exists(mainPath))
					{
						File.Copy(mainPath, m_MaterialData.Main.Path, true);
						m_MaterialData.Main = new TextureRef(m_MaterialData.Main.Path);
						MainTexPreview.mainTexture = m_MaterialData.Main.Tex;
					}
					
					if (!string.IsNullOrEmpty(heightPath) && File.Exists(heightPath))
					{
						File.Copy(heightPath, m_MaterialData.Height.Path, true);
						m_MaterialData.Height = new TextureRef(m_MaterialData.Height.Path);
						HeightTexPreview.mainTexture = m_MaterialData.Height.Tex;
					}
					
					if (!string.IsNullOrEmpty(emissionPath) && File.Exists(emissionPath))
					{
						File.Copy(emissionPath, m_MaterialData.Emission.Path, true);
						m_MaterialData.Emission = new TextureRef(m_MaterialData.Emission.Path);
						EmissionTexPreview.mainTexture = m_MaterialData.Emission.Tex;
					}
					
					// Applied once after all the copies, so the materials change together even
					// when only some of the three files were found.
					m_MaterialData.ApplyToMaterial(MatHigh, MatMedium, MatLow);
				}
			});
		}

        public void OnCrystalChange(bool crystal)
        {
            // Alpha 0 hides a widget's group, so only the controls for the current shader type are
            // shown.
            StandardOnlyWidget.alpha = crystal ? 0.0f : 1.0f;
            CrystalOnlyWidget.alpha = crystal ? 1.0f : 0.0f;

            if (crystal)
            {
                MatHigh.shader = Shader.Find("Shooter/Crystal");
                MatMedium.shader = Shader.Find("Shooter/Crystal");
                MatLow.shader = Shader.Find("Shooter/Crystal");

                // Only the crystal shader gets the refraction cubemap, which is loaded from
                // Resources and set on all three materials.
                Cubemap refractCube = Resources.Load<Cubemap>("Models/CrystalCubeMap");

                MatHigh.SetTexture("_RefractTex", refractCube);
                MatMedium.SetTexture("_RefractTex", refractCube);
                MatLow.SetTexture("_RefractTex", refractCube);
            }
            else
            {
                MatHigh.shader = Shader.Find("Shooter/Body");
                MatMedium.shader = Shader.Find("Shooter/BodyMedium");
                MatLow.shader = Shader.Find("Shooter/BodyLow");
            }

            m_MaterialData.ApplyToMaterial(MatHigh, MatMedium, MatLow);
        }
		#endregion

		#region MatData
		/// <summary>
		/// Holds the references to the staged JSON and textures. Its number and color properties
		/// read and write JSON fields, returning the getter's default when a field is absent, so
		/// edits live in the JSON object until WriteJSON saves it.
		/// </summary>
		public struct MatData
        {
            public JsonRef JSON;
			public TextureRef Main;
			public TextureRef Height;
            public TextureRef Emission;
            public float Shininess
			{
				get { return JSON.Json.Get("_Shininess", 0.8f); }
				set { JSON.Json.SetField("_Shininess", value); }
			}
			
			public float HeightScale
			{
				get { return JSON.Json.Get("_HeightScale", 0.9f); }
				set { JSON.Json.SetField("_HeightScale", value); }
			}
			
			public Color EmissionColor
			{
				get { return JSONUtils.ReadColor(JSON.Json.GetField("_IllumColor")); }
				// The color is stored in the JSON as a hex string and parsed back when read.
				set { JSON.Json.SetField("_IllumColor", JSONUtils.WriteColorHex(value)); }
			}
			
            public float ReflectionStrength
            {
                get { return JSON.Json.Get("_ReflectionStrength", 1.0f); }
                set { JSON.Json.SetField("_ReflectionStrength", value); }
            }

            public float LightStrength
            {
                get { return JSON.Json.Get("_LightStrength", 1.0f); }
                set { JSON.Json.SetField("_LightStrength", value); }
            }

            public float EmissionStrength
            {
                get { return JSON.Json.Get("_EmissionStrength", 1.5f); }
                set { JSON.Json.SetField("_EmissionStrength", value); }
            }

			/// <summary>
			/// Counts as complete when the JSON, main and emission files exist on disk; the height
			/// texture is not required.
			/// </summary>
			public bool Complete { get { return File.Exists(JSON.Path) && File.Exists(Main.Path) && File.Exists(Emission.Path); } }
			
			/// <summary>
			/// Writes the indented JSON to its staged path. Any exception is logged and turned into
			/// a false return.
			/// </summary>
			public bool WriteJSON()
			{
				try 
				{
					File.WriteAllText(JSON.Path, JSON.Json.ToString(true));
					return true;
				}
				catch(Exception e)
				{
					Debug.LogException(e);
					return false;
				}
			}
			
            /// <summary>
            /// For each material, sets only the properties its shader declares, so one call serves
            /// the body, crystal and quality-level shaders alike.
            /// </summary>
            public void ApplyToMaterial(params Material[] mats)
            {
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i].HasProperty("_SpecColor"))
                        mats[i].SetColor("_SpecColor", Color.grey);

                    if (mats[i].HasProperty("_Shininess"))
                        mats[i].SetFloat("_Shininess", Shininess);

                    if (mats[i].HasProperty("_MainTex"))
                    {
                        // Half-size textures made by an earlier call are found by name and
                        // destroyed before a new one is made, so repeated calls do not pile up
                        // copies.
                        Texture prevMain = mats[i].GetTexture("_MainTex");
                        if (prevMain != null && prevMain.name == "HalfMain")
                            UnityEngine.Object.Destroy(prevMain);

                        // Only shaders whose name contains "Low" get a half-size copy, e.g. a
                        // 1024x1024 main texture becomes 512x512. The original Main.Tex is left
                        // unchanged.
                        if (Main.Asset != null && mats[i].shader.name.Contains("Low"))
                        {
                            Texture2D halfMain = (Texture2D)Texture2D.Instantiate(Main.Tex);
                            TextureScale.Downsize(ref halfMain, halfMain.width / 2, halfMain.height / 2);
                            halfMain.name = "HalfMain";

                            mats[i].SetTexture("_MainTex", halfMain);
                        }
                        else
                        {
                            mats[i].SetTexture("_MainTex", Main.Tex);
                        }
                    }

                    if (mats[i].HasProperty("_IllumColor"))
                        mats[i].SetColor("_IllumColor", EmissionColor);

                    if (mats[i].HasProperty("_Illum"))
                    {
                        Texture prevEmit = mats[i].GetTexture("_Illum");
                        if (prevEmit != null && prevEmit.name == "HalfEmission")
                            UnityEngine.Object.Destroy(prevEmit);

                        if (Emission.Asset != null && mats[i].shader.name.Contains("Low"))
                        {
                            Texture2D halfEmit = (Texture2D)Texture2D.Instantiate(Emission.Tex);
                            TextureScale.Downsize(ref halfEmit, halfEmit.width / 2, halfEmit.height / 2);
                            halfEmit.name = "HalfEmission";

                            // Apply emission color tint to pixels
                            Color32 tint = EmissionColor;
                            // The red channel is read as the pixel's intensity, multiplied into
                            // the emission color, and used as alpha. Red 255 gives the full tint
                            // with alpha 255, red 0 gives black with alpha 0, and values in
                            // between scale linearly with the byte casts truncating.
                            Color32[] colArray = halfEmit.GetPixels32();
                            for (int p = 0; p < colArray.Length; p++)
                            {
                                float x = (float)colArray[p].r / 255f;
                                colArray[p].r = (byte)(x * tint.r);
                                colArray[p].g = (byte)(x * tint.g);
                                colArray[p].b = (byte)(x * tint.b);
                                colArray[p].a = (byte)(x * 255f);
                            }
                            halfEmit.SetPixels32(colArray);
                            halfEmit.Apply();

                            mats[i].SetTexture("_Illum", halfEmit);
                        }
                        else
                        {
                            mats[i].SetTexture("_Illum", Emission.Tex);
                        }
                    }

                    if (mats[i].HasProperty("_Height"))
                        mats[i].SetTexture("_Height", Height.Tex);
                    
                    if (mats[i].HasProperty("_HeightStep"))
                        mats[i].SetFloat("_HeightStep", 1f / (Height.Tex == null ? 1024 : Height.Tex.width));

                    if (mats[i].HasProperty("_HeightScale"))
                        mats[i].SetFloat("_HeightScale", HeightScale);

                    if (mats[i].HasProperty("_ReflectionStrength"))
                        mats[i].SetFloat("_ReflectionStrength", ReflectionStrength);

                    if (mats[i].HasProperty("_EnvironmentLight"))
                        mats[i].SetFloat("_EnvironmentLight", LightStrength);

                    if (mats[i].HasProperty("_Emission"))
                        mats[i].SetFloat("_Emission", EmissionStrength);
                }
            }
		}
		#endregion MatData
	}
}
