/*
 * Pairs the shared widget base attributes with a keyboard-area extension holding an int type and
 * two byte values.
 */
using System;

namespace GalroBex.Attribute
{
    public class DKeyboardAreaWidgetAttrExtends
    {
        public int Type;
        public Byte Key;
        public Byte Extra;
    }
    public class DKeyboardAreaWidgetAttr
    {
        public DWidgetAttrBase Base { get; set; }
        public DKeyboardAreaWidgetAttrExtends Extends { get; set; }
    }
}
