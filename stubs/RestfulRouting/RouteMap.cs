// Stand-in for RestfulRouting's Map(url).To<TController>(...) (the library is not served).
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Web.Mvc;
using System.Web.Routing;

namespace RestfulRouting
{
    public class RouteMap
    {
        private readonly string url;
        private readonly List<Route> routes;

        internal RouteMap(string url, List<Route> routes)
        {
            this.url = url;
            this.routes = routes;
        }

        /// <summary>Routes the url to the called action, with the call's arguments as defaults of its parameters.</summary>
        public void To<TController>(Expression<Action<TController>> action) where TController : IController
        {
            var call = (MethodCallExpression)action.Body;
            var route = RouteSet.NewRoute(url, RouteSet.ControllerName(typeof(TController)), call.Method.Name, null);
            var parameters = call.Method.GetParameters();
            for (int i = 0; i < parameters.Length; i++)
            {
                route.Defaults[parameters[i].Name] = Expression.Lambda(call.Arguments[i]).Compile().DynamicInvoke();
            }

            routes.Add(route);
        }
    }
}
