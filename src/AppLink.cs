internal static class AppLink {
    public static bool Claim(string page) { return true; }
    public static void Started() { }
}
