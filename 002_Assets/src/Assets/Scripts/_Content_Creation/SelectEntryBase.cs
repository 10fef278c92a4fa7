/*
 * Base for a selectable list entry. Initialize stores the item and its local flag, then refreshes
 * the label, the local-only widget and the button states from them.
 */
using System;
using UnityEngine;
using Random = UnityEngine.Random;

namespace StandaloneEditor
{
	public abstract class SelectEntryBase<T> : CBaseComponent where T : ItemData
	{
		public UIWidget LocalRootWidget;

		[Space( 5f )]
		public UILabel IdNameLabel;

		[Space( 5f )]
		public UIButton LoadButton;
		public UIButton DeleteButton;

		public T Data { get; protected set; }
		public bool Local { get; protected set; }

		public virtual void Initialize( T data, bool local )
		{
			Data = data;
			Local = local;

			// The local-only widget is hidden for non-local entries.
			LocalRootWidget.cachedGameObject.SetActive( Local );

			// Info
			IdNameLabel.text = Data.ItemId + " \"" + data.Name + "\"";

			// Unlock Buttons
			LoadButton.isEnabled = true;
			DeleteButton.isEnabled = true;
		}
	}
}
