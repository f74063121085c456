using System;

namespace Ixtelin.Emily.Common
{
    /// <summary>
    /// One instance per type, created on first use through the type's non-public constructor.
    /// </summary>
    public class Singleton<T> where T : class
    {
        private static readonly Lazy<T> _instance = new Lazy<T>(() => (T)Activator.CreateInstance(typeof(T), true));

        public static T Instance
        {
            get { return _instance.Value; }
        }
    }
}
