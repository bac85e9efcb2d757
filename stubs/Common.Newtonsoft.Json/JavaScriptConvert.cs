// Stand-in for the Common.Newtonsoft.Json library the code was built against: it hands
// the conversion on to the served Newtonsoft.Json package.
using System;

namespace Common.Newtonsoft.Json
{
    public static class JavaScriptConvert
    {
        public static object DeserializeObject(string value, Type type)
        {
            return global::Newtonsoft.Json.JsonConvert.DeserializeObject(value, type);
        }
    }
}
