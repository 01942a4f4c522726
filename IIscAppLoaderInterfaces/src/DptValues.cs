namespace IIscAppLoaderInterfaces
{
    /// <summary>
    /// KNX weekdays: 0 is no day, 1 Monday to 7 Sunday.
    /// </summary>
    public enum DayOfWeek
    {
        NoDay = 0,
        Monday = 1,
        Tuesday = 2,
        Wednesday = 3,
        Thursday = 4,
        Friday = 5,
        Saturday = 6,
        Sunday = 7
    }

    /// <summary>
    /// DPT 2: control bit cn and value bit st, raw -,-,-,-,-,-,cn,st.
    /// </summary>
    public class DptControl : IIscKnxValue
    {
        public DptControl(bool cn, bool st)
        {
            Cn = cn;
            St = st;
        }

        public bool Cn { get; }
        public bool St { get; }

        public object GetKnxValue()
        {
            return (byte)((Cn ? 0x02 : 0) | (St ? 0x01 : 0));
        }
    }

    /// <summary>
    /// DPT 3: direction bit c and step code 0 (stop) to 7, raw -,-,-,-,c,step code.
    /// </summary>
    public class DptControlDimmingBlinds : IIscKnxValue
    {
        public DptControlDimmingBlinds(bool c, byte stepCode)
        {
            C = c;
            StepCode = stepCode;
        }

        public bool C { get; }
        public byte StepCode { get; }

        public object GetKnxValue()
        {
            return (byte)((C ? 0x08 : 0) | (StepCode & 0x07));
        }
    }

    /// <summary>
    /// DPT 26: activated flag in bit 6, scene number in bits 0 to 5.
    /// </summary>
    public class DptSceneInfo : IIscKnxValue
    {
        public DptSceneInfo(bool activated, byte sceneNumber)
        {
            Activated = activated;
            SceneNumber = sceneNumber;
        }

        public bool Activated { get; }
        public byte SceneNumber { get; }

        public object GetKnxValue()
        {
            return (byte)((Activated ? 0x40 : 0) | (SceneNumber & 0x3F));
        }
    }

    /// <summary>
    /// DPT 18: learn flag in bit 7, scene number in bits 0 to 5.
    /// </summary>
    public class DptSceneControl : IIscKnxValue
    {
        public DptSceneControl(bool learn, byte sceneNumber)
        {
            Learn = learn;
            SceneNumber = sceneNumber;
        }

        public bool Learn { get; }
        public byte SceneNumber { get; }

        public object GetKnxValue()
        {
            return (byte)((Learn ? 0x80 : 0) | (SceneNumber & 0x3F));
        }
    }

    /// <summary>
    /// DPT 232.600: raw xxxxxxxx.RRRRRRRR.GGGGGGGG.BBBBBBBB.
    /// </summary>
    public class DptColourRGB : IIscKnxValue
    {
        public DptColourRGB(byte r, byte g, byte b)
        {
            R = r;
            G = g;
            B = b;
        }

        public byte R { get; }
        public byte G { get; }
        public byte B { get; }

        public object GetKnxValue()
        {
            return (uint)((R << 16) | (G << 8) | B);
        }
    }

    /// <summary>
    /// DPT 10: time of day with weekday; on the wire "hh:mm:ss d".
    /// </summary>
    public class DptTimeOfDay : IIscKnxValue
    {
        public DptTimeOfDay(byte hour, byte minute, byte second, DayOfWeek dayOfWeek)
        {
            Hour = hour;
            Minute = minute;
            Second = second;
            DayOfWeek = dayOfWeek;
        }

        public byte Hour { get; }
        public byte Minute { get; }
        public byte Second { get; }
        public DayOfWeek DayOfWeek { get; }

        public object GetKnxValue()
        {
            return string.Format("{0:00}:{1:00}:{2:00} {3}", Hour, Minute, Second, (int)DayOfWeek);
        }
    }
}
