using System;

using UnityEngine;

namespace StandaloneEditor
{
	/// <summary>
	/// Base for editor side menus. Each one opens and closes through OpenTween and refreshes
	/// ErrorIndicator in vSlowUpdate. Opening one menu asks menus of other types to close.
	/// </summary>
	public abstract class EditorMenuBase : CBaseComponent
	{
		[Header("- - - Base Window - - -")]
		public TweenPosition OpenTween;
		public UIWidget OpenButton;
		public UIWidget CloseButton;

		[Space(5f)]
		public UIWidget ErrorIndicator;

		// Properties...

		public static Type Current { get; protected set; }

		public abstract bool HasError(out string error);
		public abstract void ForceUpdateWindow();

		public virtual string UmbrellaName
		{
			get
			{
				return null;
			}
		}

		// Methods...

		protected virtual void Awake()
		{
			// Paired with the unsubscribe in OnDestroy so destroyed menus stop receiving the
			// event.
			EditorTools.menuOpenedEvent += OnMenuOpenedHandler;
		}

		protected virtual void Start()
		{
			// This is for new levels where the board window is open but the obstacle window hasn't loaded yet.
			ForceUpdateWindow();

			StartCoroutine(coUpdate(2f));
		}

		protected virtual void OnDestroy()
		{
			EditorTools.menuOpenedEvent -= OnMenuOpenedHandler;
		}

		public virtual JSONObject GetJSON(string prefabName)
		{
			return null;
		}

		public virtual void OpenMenu()
		{
			// 11/19/13 - Fixed bug where ObstaclesMenu wasn't finding its entries: now open the window as early as possible.
			ForceUpdateWindow();

			// Buttons swap only when the tween finishes. Each open or close replaces the previous
			// callback.
			OpenTween.SetOnFinished(delegate()
			{
				OpenButton.cachedGameObject.SetActive(false);
				CloseButton.cachedGameObject.SetActive(true);
			} );

			OpenTween.PlayForward();

			// Current holds a Type, so all instances of one menu class share it.
			Current = this.GetType();

			EditorTools.TriggerMenuOpened(this.GetType());
		}

		public virtual void CloseMenu()
		{
			OpenTween.SetOnFinished(delegate()
			{
				OpenButton.cachedGameObject.SetActive(true);
				CloseButton.cachedGameObject.SetActive(false);
			} );

			OpenTween.PlayReverse();

			// Cleared only if this type still owns it, so closing after another menu opened keeps
			// the newer value.
			if(Current == this.GetType())
			{
				Current = null;
			}	
		}

		protected override void vSlowUpdate()
		{
			string error = null;

			ErrorIndicator.enabled = HasError(out error);
		}

		protected virtual void OnMenuOpenedHandler(Type type)
		{
			// Ignores its own broadcast.
			if(this.GetType() == type) return;

			// When another menu is kindly asking this one to close, do it via CloseMenu.
			if(OpenTween.direction == AnimationOrTween.Direction.Forward)
			{
				CloseMenu();
			}
		}

		public virtual void ShowError()
		{
			string error = null;

			if(HasError(out error))
			{
				PopupManager.SpawnError(error, null, 2f, null);
			}
		}
	}
}
