/*
 * Chooses shader and asset quality tiers. Shader quality is High in the editor. Otherwise it comes
 * from a per-model override or from a cubic fit over system and graphics memory sizes. Asset
 * quality depends only on screen height.
 */
using UnityEngine;

using System;
using System.Collections.Generic;

public static class DeviceQualityManager
{
	private static readonly Dictionary<String, Quality> DeviceOverrides = new Dictionary<String, Quality> {
		{"samsung SAMSUNG-SGH-I317", Quality.Low},
		{"HTC HTC One", Quality.Low},
		{"Sony D5803", Quality.Medium},
	};

	public static Quality GetShaderQuality
	{
		get
		{
			if (Application.isEditor)
				return Quality.High;

			var model = SystemInfo.deviceModel;
			if (DeviceOverrides.ContainsKey(model))
			{
				return DeviceOverrides[model];
			}
			// An estimate of 2 or more gives High, 1 up to 2 gives Medium, and anything below 1
			// gives Low.
			var val = EstimateQuality();
			if (val >= 2)
				return Quality.High;
			if (val >= 1)
				return Quality.Medium;
			return Quality.Low;
		}
	}

	public static Quality GetAssetQuality
	{
		get
		{
			// This property never returns Medium.
			return Screen.height < 720 ? Quality.Low : Quality.High;
		}
	}

	private static double EstimateQuality()
	{
		double ram = SystemInfo.systemMemorySize;
		double gpu = SystemInfo.graphicsMemorySize;

		return 7.505251528e-009 * Math.Pow(ram, 3)
			- 2.213143513e-007 * Math.Pow(ram, 2) * gpu
			- 2.050959135e-007 * ram * Math.Pow(gpu, 2)
			- 4.320809956e-007 * Math.Pow(gpu, 3)
			+ 0.0001581647217 * Math.Pow(ram, 2)
			+ 0.0009199010482 * ram * gpu
			+ 0.0008334770052 * Math.Pow(gpu, 2)
			- 0.5197006368 * ram
			- 0.9553814936 * gpu
			+ 363.0915617;
	}



	/// <summary>
	/// A lower number means higher quality, so High is 0.
	/// </summary>
	public enum Quality
	{
		High = 0,
		Medium = 1,
		Low = 2,
		Max = 3,
		Nil = -1
	}
}
