/*
 * Keeps a process-wide list of name and object pairs so static code can reach form objects by
 * name; Get returns the first entry added under a name, or null when none matches.
 */
using System;
using System.Collections.Generic;
namespace PartRouterAppDownloader
{
    public static class PublictObjectList
    {
        private struct CacheObject
        {
            public string key;
            public object obj;
        }
        private static List<Object> list = new List<object>();

        public static void Add(string name,object obj)
        {
            CacheObject cacheObj = new CacheObject();
            cacheObj.key = name;
            cacheObj.obj = obj;
            list.Add(cacheObj);
        }

        public static object Get(string name)
        {
            for (int i = 0; i < list.Count; i++)
            {
                // Add never checks for an existing key, so a repeated name is shadowed by its
                // earlier entry.
                if (((CacheObject)list[i]).key == name)
                {
                    return ((CacheObject)list[i]).obj;
                }
            }
            return null;
        }
    }
}
