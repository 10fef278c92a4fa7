/*
 * Holds inspector references for one spawn entry in the spawns menu and has no behaviour of its
 * own.
 */
using UnityEngine;

namespace StandaloneEditor
{
    public class SpawnsMenuEntry : CBaseComponent
    {
        public UILabel NameLabel;
        public UI2DSprite PreviewTexture;
        public DraggableElementUI Draggable;
        public UIEventTrigger SelectInstance;
        public UI2DSprite PlacedCheck;
    }
}
