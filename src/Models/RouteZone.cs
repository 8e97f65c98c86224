/*
 * Three route zones. Home is zero and the default value.
 */
namespace AlveRex.Models;

public enum RouteZone
{
    Home,
    Provider,
    External
}
