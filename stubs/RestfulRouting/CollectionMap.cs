// Stand-in for RestfulRouting's collection mapper (the library is not served): GET/POST /resource/{action}.
using System;

namespace RestfulRouting
{
    public class CollectionMap
    {
        private readonly Action<string, string> add;

        internal CollectionMap(Action<string, string> add)
        {
            this.add = add;
        }

        public void Get(string action)
        {
            add(action, "GET");
        }

        public void Post(string action)
        {
            add(action, "POST");
        }
    }
}
