/*
 * Passes the connector version string to the admin page view.
 */
namespace Brivenia.Optimizely.Models.ViewModels;

public class BriveniaAdminPageViewModel
{
    public string ConnectorVersion { get; set; }
}
