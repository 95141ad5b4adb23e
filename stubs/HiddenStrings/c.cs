// Stand-in of the table behind the plug-in's hidden strings (the `global::c.a("", N)` calls). It decodes
// nothing: every call answers the text it was given, which is always empty.
public static class c
{
    public static string a(string text, int index) => text;
}
