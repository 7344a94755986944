/*
 * Project-level settings that are serialised with the project. The constructor fills in defaults,
 * including an ID counter that starts at 1, so a new project has a version string, zero screen
 * size and four empty page lists instead of nulls. Pages are split by kind into normal, keyboard,
 * UIC font and slide-icon lists, each made of DPageInfo id/name pairs.
 */
using System;
using System.Collections.Generic;

namespace DGUSCore.Core
{
    /// <summary>
    ///     iHMI工时序列化信息，没有讲display的属性序列化进去，
    /// </summary>
    public class DProjectInfo
    {
        public DProjectInfo()
        {
            Version = "V8.4.1";
            Width = 0;
            Height = 0;
            NextID = 1;
            Auto = true;

            CommunicationProtocol = 0;
            BootAnimation = new DBootAnimation();

            Pages = new List<DPageInfo>();
            Keyboards = new List<DPageInfo>();
            UICFonts = new List<DPageInfo>();
            SlideIconPages = new List<DPageInfo>();
        }

        /// <summary>
        ///     其实版本信息没用，考虑到后续版本兼容动态调整
        /// </summary>
        public string Version { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        public uint NextID { get; set; }

        public bool Auto { get; set; }
        public int CommunicationProtocol { get; set; }
        public DBootAnimation BootAnimation { get; set; }
        public List<DPageInfo> Pages { get; set; }
        public List<DPageInfo> Keyboards { get; set; }
        public List<DPageInfo> UICFonts { get; set; }
        public List<DPageInfo> SlideIconPages { get; set; }
    }

    /// <summary>
    /// Boot animation settings: the animation name, an SP value and a display time, both ushort.
    /// </summary>
    public class DBootAnimation
    {
        public string Animation { get; set; }

        /// <summary>
        ///     SP
        /// </summary>
        public ushort SP { get; set; }

        /// <summary>
        ///     显示时间
        /// </summary>
        public ushort DisplayTime { get; set; }
    }

    /// <summary>
    ///     页面信息
    /// </summary>
    public class DPageInfo : IComparable
    {
        public int Id { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// Orders pages by ascending Id, so sorting a List of DPageInfo sorts pages by Id; Id 3
        /// against Id 5 gives -1.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj is DPageInfo)
            {
                if (Id > ((DPageInfo) obj).Id)
                {
                    return 1;
                }
                if (Id == ((DPageInfo) obj).Id)
                {
                    return 0;
                }
                return -1;
            }
            // Anything that is not a DPageInfo, null included, compares as smaller than this page.
            return 1;
        }
    }
}
