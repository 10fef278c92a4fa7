/// <summary>
/// Load state of a kind of downloaded data (AssetCacheManager.GetState/SetState, keyed by the data's type).
/// </summary>
public enum State
{
	PreLoading,
	Loading,
	Loaded,
	Failed
}
