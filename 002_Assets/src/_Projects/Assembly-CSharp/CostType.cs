/// <summary>
/// What a battle tier costs to enter; the names are the keys of a tier's "cost" object.
/// The min kinds ask for at least that much, and the player bets all they have.
/// </summary>
public enum CostType {
	cyvavel,
	minCyvavel,
	premium,
	minPremium
}
