// Stand-in for RestfulRouting's RouteSet (the library is not served): builds conventional RESTful MVC routes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using System.Web.Routing;

namespace RestfulRouting
{
    public abstract class RouteSet
    {
        internal readonly List<Route> Routes = new List<Route>();

        private string controller;
        private string[] only;
        private string[] except;

        protected RouteMap Map(string url)
        {
            return new RouteMap(url, Routes);
        }

        protected void Resources<TController>(Action nested) where TController : IController
        {
            controller = ControllerName(typeof(TController));
            only = null;
            except = new string[0];

            // Collection routes are added by nested(), before {id} can take their names
            nested();

            var path = controller.ToLowerInvariant();
            AddStandard("index", path, "Index", "GET");
            AddStandard("new", path + "/new", "New", "GET");
            AddStandard("create", path, "Create", "POST");
            AddStandard("edit", path + "/{id}/edit", "Edit", "GET");
            AddStandard("show", path + "/{id}", "Show", "GET");
            AddStandard("update", path + "/{id}", "Update", "PUT");
            AddStandard("destroy", path + "/{id}", "Destroy", "DELETE");
        }

        protected void Collection(Action<CollectionMap> map)
        {
            map(new CollectionMap((action, httpMethod) =>
                Routes.Add(NewRoute(controller.ToLowerInvariant() + "/" + action.ToLowerInvariant(), controller, action, httpMethod))));
        }

        protected void Only(params string[] actions)
        {
            only = actions;
        }

        protected void Except(params string[] actions)
        {
            except = actions;
        }

        internal static string ControllerName(Type type)
        {
            var name = type.Name;
            return name.EndsWith("Controller") ? name.Substring(0, name.Length - "Controller".Length) : name;
        }

        internal static Route NewRoute(string url, string controller, string action, string httpMethod)
        {
            var route = new Route(url, new RouteValueDictionary { { "controller", controller }, { "action", action } }, new MvcRouteHandler());
            if (httpMethod != null)
            {
                route.Constraints = new RouteValueDictionary { { "httpMethod", new HttpMethodConstraint(httpMethod) } };
            }

            return route;
        }

        private void AddStandard(string name, string url, string action, string httpMethod)
        {
            if ((only == null || only.Contains(name)) && !except.Contains(name))
            {
                Routes.Add(NewRoute(url, controller, action, httpMethod));
            }
        }
    }
}
