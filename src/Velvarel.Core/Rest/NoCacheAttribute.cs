/*
 * An MVC filter that turns off HTTP caching for the controller or action it is placed on. The
 * constructor zeroes the inherited output-cache settings. OnResultExecuting then writes explicit
 * no-cache headers before the base filter runs.
 */
using System;
using System.Web;
using System.Web.Mvc;

namespace Velvarel.Core.Rest
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
    public sealed class NoCacheAttribute : OutputCacheAttribute
    {
        public NoCacheAttribute()
        {
            this.Duration = 0;
            this.Location = System.Web.UI.OutputCacheLocation.None;
            this.NoStore = true;
        }

        public override void OnResultExecuting(ResultExecutingContext context)
        {
            HttpCachePolicyBase cache = context.HttpContext.Response.Cache;
            // An expiry one day in the past makes any cache treat the response as already stale.
            cache.SetExpires(DateTime.UtcNow.AddDays(-1));
            cache.SetValidUntilExpires(false);
            cache.SetRevalidation(HttpCacheRevalidation.AllCaches);
            cache.SetCacheability(HttpCacheability.NoCache);
            cache.SetNoStore();
            cache.SetNoServerCaching();
            base.OnResultExecuting(context);
        }
    }
}
