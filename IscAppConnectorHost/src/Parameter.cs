/*
 * One request parameter: a wire type tag and its value.
 */
using System;

namespace IscAppConnectorHost
{
    public class Parameter 
    {
        public string Type;
        public object Value;
    }
}
