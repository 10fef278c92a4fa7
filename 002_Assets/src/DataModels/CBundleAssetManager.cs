namespace PUPipeline
{
   public class CBundleAssetManager
   {
      public class Assets
      {
         public enum Keys
         {
            // ConfigData passes this key as the body font size of its alert dialog (PopupManager.SpawnDialog's fontSize, 52 by default)
            AlertNotification = 52,
         }
      }
   }
}
