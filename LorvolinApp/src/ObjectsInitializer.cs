/*
 * Holds one TV number, fixed when the object is built, along with a logger, a TvControl reference
 * that starts as null, and an empty map from app objects to value factories.
 */
using System;
using System.Collections.Generic;
using Common;
using log4net;
using SyraTix;
using SyraTix.Controls;

namespace LorvolinApp
{
    /// <summary>
    /// Stores the TV number; the other fields are never read.
    /// </summary>
    public class ObjectsInitializer
    {
        private static readonly ILog Logger = LogManager.GetLogger("LorvolinApp");
        
        private readonly TvNumber _tv;
        private TvControl _tvControl = null;
        /// <summary>
        /// Keyed by app object, each entry is a delegate that returns that object's value; the map
        /// starts empty.
        /// </summary>
        private Dictionary<AppCos, Func<object>> _coToStateActionMap = new Dictionary<AppCos, Func<object>>();
        
        public ObjectsInitializer(TvNumber tv)
        {
            _tv = tv;
        }
    }
}
