/// <summary>
/// What a battle tier pays out; the names are the keys of a tier's "reward" object.
/// Nil when a tier pays neither cyvavel nor premium.
/// </summary>
public enum RewardType {
	Nil = -1,
	cyvavel,
	premium,
	exp
}
