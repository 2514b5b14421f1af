/*
 * Names three log categories: notifications, queries and studies.
 */
namespace RisServices.Client
{
    public enum RisServicesLogCategoriesEnum
    {
        Notifications,
        Queries,
        Studies
    }
}
