// Stand-in for RestfulRouting's MapRoutes extension (the library is not served).
using System.Web.Routing;

namespace RestfulRouting
{
    public static class RouteCollectionExtensions
    {
        public static void MapRoutes<TRouteSet>(this RouteCollection routes) where TRouteSet : RouteSet, new()
        {
            foreach (var route in new TRouteSet().Routes)
            {
                routes.Add(route);
            }
        }
    }
}
