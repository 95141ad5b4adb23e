// Stand-in of the platform's web framework: themes.
namespace Nop.Web.Framework.Themes
{
    public interface IThemeContext
    {
        Task<string> GetWorkingThemeNameAsync();
    }

    public class ThemeContext : IThemeContext
    {
        public Task<string> GetWorkingThemeNameAsync() => Task.FromResult("DefaultClean");
    }
}
