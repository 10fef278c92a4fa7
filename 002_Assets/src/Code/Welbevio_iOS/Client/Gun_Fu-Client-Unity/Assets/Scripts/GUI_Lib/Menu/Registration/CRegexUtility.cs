using System.Text.RegularExpressions;

public static class CRegexUtility
{
	// local part @ one or more domain labels . top level domain, nothing before or after
	private const string ValidEmailPattern =
		@"^[A-Za-z0-9!#$%&'*+/=?^_`{|}~-]+(\.[A-Za-z0-9!#$%&'*+/=?^_`{|}~-]+)*@([A-Za-z0-9]([A-Za-z0-9-]*[A-Za-z0-9])?\.)+[A-Za-z]{2,}\z";

	public static bool fIsValidEmail(string p_strEmail)
	{
		if (string.IsNullOrEmpty(p_strEmail))
		{
			return false;
		}
		return Regex.IsMatch(p_strEmail, ValidEmailPattern);
	}
}
