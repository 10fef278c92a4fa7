/*
 * Binds the editor panel's text inputs, toggles, popup and pip sliders to the ShooterData held in
 * ShooterEditor.Instance.Shooter. Start fills the special popup once, and Initialize copies a
 * shooter's values into the controls. Each On...Changed callback writes one edited value back onto
 * that shared shooter and returns early while no shooter is loaded. Typed numbers are parsed and
 * clamped to a floor, and text that fails to parse is replaced by the last stored value. Mass and
 * speed can come from either a text field or a slider, and each path updates the other control.
 */
using UnityEngine;

namespace StandaloneEditor
{
	public class ShooterDataWindow : CBaseComponent
	{
		public UIInput NameInput;
		
		[Space(5)]
		public UIInput CostInput;
		public UIToggle DarbleCostToggle;
		public UIToggle CubeCostToggle;
		
		[Space(5)]
		public UIPopupList SpecialPopupList;
		public PipSlider ChargeSlider;
		
		[Space(5)]
		public PipSlider MassSlider;
		public UIInput MassInput;
		
		[Space(5)]
		public PipSlider SpeedSlider;
		public UIInput SpeedInput;
		
		[Space(5)]
		public UIInput StarsInput;

        [Space(5)]
        public UIToggle CrystalToggle;

		void Start()
		{
			// Populate special popup
			SpecialPopupList.Clear();
			// Items are added in SpecialList order, so an item's position in the popup equals its
			// index in SpecialList; OnSpecialChanged relies on this to turn the selected text back
			// into SpecialIndex.
			foreach(Special.SpecialInfo info in Special.SpecialList)
				SpecialPopupList.AddItem(info.Name);
		}
		
		public void Initialize(ShooterData shooter)
		{
			// Initialize UI
			NameInput.label.text = shooter.Name;
			CostInput.label.text = shooter.Cost.ToString();
			// The two currency toggles are set as opposites: a non-premium shooter turns the
			// darble toggle on and the cube toggle off.
			DarbleCostToggle.value = !shooter.Premium;
			CubeCostToggle.value = shooter.Premium;
			// SpecialIndex indexes SpecialList directly, so it must be in range or this line
			// throws.
			SpecialPopupList.value = Special.SpecialList[shooter.SpecialIndex].Name;
            ChargeSlider.Value = shooter.ChargesAvailable;
			MassSlider.Value = shooter.GetMassDisplayVal;
			MassInput.label.text = shooter.Mass.ToString();
			SpeedSlider.Value = shooter.GetSpeedDisplayVal;
			SpeedInput.label.text = shooter.MaxSpeed.ToString();
			StarsInput.label.text = shooter.Stars.ToString();
            CrystalToggle.value = shooter.IsCrystal;

			// Enable controls
			SpecialPopupList.enabled = true;
		}
		
		public void OnNameInputChanged()
		{
			if (ShooterEditor.Instance.Shooter == null) return;
			
			Debug.Log("OnNameInputChanged() -> " + NameInput.value);
			
			ShooterEditor.Instance.Shooter.Name = NameInput.value;
		}
		
		public void OnCostInputChanged()
		{
			if (ShooterEditor.Instance.Shooter == null) return;
			
			if (UIInput.current != null)
			{
				uint oldValue = ShooterEditor.Instance.Shooter.Cost;
				
				uint parsedValue;
				// uint.TryParse rejects negative numbers, decimals and empty text, so in those
				// cases the label is restored to the stored cost and the shooter is left
				// unchanged.
				if (uint.TryParse(CostInput.value, out parsedValue))
				{
					Debug.Log("OnCostInputChanged() -> " + parsedValue);
					
					ShooterEditor.Instance.Shooter.Cost = parsedValue;
				}
				else
				{
					CostInput.label.text = oldValue.ToString();
				}
			}
		}
		
		public void OnCurrencyTypeChanged()
		{
			if (ShooterEditor.Instance.Shooter == null) return;
			
			// Both currency toggles call this handler. Returning when the sending toggle was
			// switched off means only the newly selected toggle writes, and Premium then follows
			// the cube toggle's state.
			if (!UIToggle.current.value) return;
			
			Debug.Log("OnCurrencyTypeChanged() -> " + (CubeCostToggle.value ? "PREMIUM" : "STANDARD"));
			
			ShooterEditor.Instance.Shooter.Premium = CubeCostToggle.value;
		}
		
		public void OnSpecialChanged()
		{
			if (ShooterEditor.Instance.Shooter == null) return;
			
			// The position in the items list doubles as the SpecialList index (see Start); text
			// that is not found gives -1 and leaves the shooter unchanged.
			int index = SpecialPopupList.items.IndexOf(SpecialPopupList.value);
			if (index < 0) return;
			
			Debug.Log("OnSpecialChanged() -> " + SpecialPopupList.value);
			
			ShooterEditor.Instance.Shooter.SpecialIndex = index;
			
			// Hiding the slider does not reset ChargesAvailable, so the stored charge count stays
			// as it was.
			ChargeSlider._gameobject.SetActive(index > 0); // turn off slider if no special
		}
		
		public void OnChargesChanged()
		{
			if (ShooterEditor.Instance.Shooter == null) return;
			
			// Only a call raised while a pip slider is current writes the value; calls from any
			// other source change nothing.
			if (PipProgressBar.current != null)
			{
                ShooterEditor.Instance.Shooter.ChargesAvailable = PipProgressBar.current.Value;
                Debug.Log("OnChargesChanged() -> " + ShooterEditor.Instance.Shooter.ChargesAvailable);
			}
		}
		
		public void OnMassChanged()
		{
			if (ShooterEditor.Instance.Shooter == null) return;
			
			// One handler serves both the mass text field and the mass slider, and UIInput.current
			// tells which one fired. A typed value is clamped to at least 5 before it is stored.
			if (UIInput.current != null)
			{
				int oldValue = Mathf.RoundToInt(ShooterEditor.Instance.Shooter.Mass);
				
				int parsedValue;
				if (int.TryParse(MassInput.value, out parsedValue))
				{
					if (parsedValue < 5) // Correct
					{
						parsedValue = 5;
						MassInput.label.text = parsedValue.ToString();
					}
					
					Debug.Log("OnMassChanged() -> " + parsedValue);
					
					ShooterEditor.Instance.Shooter.Mass = (uint)parsedValue;
					
					// After a typed change the slider is moved to the shooter's display value so
					// both controls agree; comparing first avoids setting the slider when it
					// already matches.
					if (MassSlider.Value != ShooterEditor.Instance.Shooter.GetMassDisplayVal)
						MassSlider.Value = ShooterEditor.Instance.Shooter.GetMassDisplayVal;
				}
				else
				{
					MassInput.label.text = oldValue.ToString();
				}
			}
			else if (PipProgressBar.current != null)
			{
                // Slider pips map onto mass starting at 5: pip value 1 gives 5, and pip value 4
                // gives 8.
                ShooterEditor.Instance.Shooter.Mass = (uint)(5 + PipProgressBar.current.Value - 1);
                MassInput.label.text = Mathf.RoundToInt(ShooterEditor.Instance.Shooter.Mass).ToString();
				
				Debug.Log("OnMassChanged() -> " + ShooterEditor.Instance.Shooter.Mass);
			}
		}
		
		public void OnSpeedChanged()
		{
			if (ShooterEditor.Instance.Shooter == null) return;
			
			// Same two-source pattern as OnMassChanged, with a floor of 15 for typed speeds.
			if (UIInput.current != null)
			{
                int oldValue = Mathf.RoundToInt(ShooterEditor.Instance.Shooter.MaxSpeed);
				
				int parsedValue;
				if (int.TryParse(SpeedInput.value, out parsedValue))
				{
					if(parsedValue < 15) // Correct
					{
						parsedValue = 15;
						SpeedInput.label.text = parsedValue.ToString();
					}
					
					Debug.Log("OnSpeedChanged() -> " + parsedValue);
					
                    ShooterEditor.Instance.Shooter.MaxSpeed = (uint)parsedValue;
					
					if (SpeedSlider.Value != ShooterEditor.Instance.Shooter.GetSpeedDisplayVal)
						SpeedSlider.Value = ShooterEditor.Instance.Shooter.GetSpeedDisplayVal;
				}
				else
				{
					SpeedInput.label.text = oldValue.ToString();
				}
			}
			else if (PipProgressBar.current != null)
			{
                // Pip value 1 gives speed 15; pip value 6 gives 20.
                ShooterEditor.Instance.Shooter.MaxSpeed = (uint)(15 + PipProgressBar.current.Value - 1);
                SpeedInput.label.text = Mathf.RoundToInt(ShooterEditor.Instance.Shooter.MaxSpeed).ToString();
				
				Debug.Log("OnSpeedChanged() -> " + ShooterEditor.Instance.Shooter.MaxSpeed);
			}
		}
		
		public void OnStarsChanged()
		{	
			if (ShooterEditor.Instance.Shooter == null) return;
			
			if (UIInput.current != null)
			{
				int oldValue = Mathf.RoundToInt(ShooterEditor.Instance.Shooter.Stars);
				
				int parsedValue;
				if (int.TryParse(StarsInput.value, out parsedValue))
				{
					// Stars have a floor of 0, so a typed -3 is stored as 0 and the field shows 0.
					if (parsedValue < 0) // Correct
					{
						parsedValue = 0;
						StarsInput.label.text = parsedValue.ToString();
					}
					
					Debug.Log("OnStarsChanged() -> " + parsedValue);
					
					ShooterEditor.Instance.Shooter.Stars = (uint)parsedValue;
				}
				else
				{
					StarsInput.label.text = oldValue.ToString();
				}
			}
		}

        public void OnCrystalToggled()
        {
            if (ShooterEditor.Instance.Shooter == null) return;

            // The toggle's new state is written to the shooter and pushed to both the opened and
            // closed material windows, which swap their shaders and control widgets to match.
            bool isCrystal = UIToggle.current.value;
            ShooterEditor.Instance.Shooter.IsCrystal = isCrystal;
            ShooterEditor.Instance.OpenedMatWindow.OnCrystalChange(isCrystal);
            ShooterEditor.Instance.ClosedMatWindow.OnCrystalChange(isCrystal);
        }
	}
}
