/*
 * Supplies the application's bootstrap settings through a single Get call.
 */
namespace Caldelia.Core.Config
{
    public interface IAppBootstrapSettingsProvider
    {
        AppBootstrapSettings Get();
    }
}
