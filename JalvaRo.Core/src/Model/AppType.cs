/*
 * Public enum of application kinds with explicit values 0 to 3.
 */
namespace JalvaRo.Model
{
    public enum AppType
    {
        WIN_FORM = 0,
        METRO = 1,
        CONSOLE = 2,
        Other = 3
    }
}
