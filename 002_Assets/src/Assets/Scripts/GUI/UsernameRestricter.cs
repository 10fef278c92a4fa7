public static class UsernameRestricter
{
    // Same limit as a name chosen at registration (CRegistrationEmail.NameCharLimit)
    public const int MaxNameLength = 16;

    // Trims a display name and cuts it to MaxNameLength characters
    public static string RestrictName(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return string.Empty;
        }

        name = name.Trim();
        if (name.Length > MaxNameLength)
        {
            name = name.Substring(0, MaxNameLength);
        }

        return name;
    }
}
