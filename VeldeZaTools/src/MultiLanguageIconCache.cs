/*
 * Keeps icon images per language in parallel lists, so one icon id selects the matching image in
 * every language. Initial must run first with at least two languages. AddGroupFile then takes a
 * flat list ordered language by language and appends groupInterval images to each list, so all
 * lists stay the same length.
 */
using System.Collections.Generic;
using DGUSUtility.Common;

namespace VeldeZa.Tools
{
    public class MultiLanguageIconCache
    {
        public int LanguageCount { get; set; }

        /// <summary>
        /// Returns -1 and leaves the cache untouched for one language or fewer; otherwise any
        /// earlier images are discarded.
        /// </summary>
        public int Initial(int languageCount)
        {
            if(languageCount <= 1)
            {
                return -1;
            }

            LanguageCount = languageCount;
            Images = new List<List<byte[]>>();
            for (int i = 0; i < languageCount; i++)
            {
                Images.Add(new List<byte[]>());
            }

            return 0;
        }

        /// <summary>
        /// 添加一个组文件
        /// </summary>
        /// <param name="imgs">图像数组</param>
        /// <param name="groupInterval">组间隔</param>
        /// <param name="langCount">语言个数</param>
        /// <param name="startIconId">返回组起始ID</param>
        /// <returns></returns>
        public int AddGroupFile(List<byte[]> imgs, int groupInterval, int langCount, out int startIconId)
        {
            startIconId = -1;
            if (langCount < 1 || langCount != LanguageCount)
            {
                Logger.Error("The number of languages does not match.");
                return -1;
            }

            if (groupInterval * langCount != imgs.Count)
            {
                Logger.Error("Images count does not match.");
                return -1;
            }

            // The new group starts at the current per-language count. Example: with two languages,
            // groupInterval 3 and six images, images 0–2 go to language 0 and images 3–5 to
            // language 1, both starting at startIconId.
            startIconId = Images[0].Count;
            int j = 0;
            for (int i = 0; i < langCount; i++)
            {
                for (int k = 0; k < groupInterval; k++)
                {
                    Images[i].Add(imgs[j++]);
                }
            }
            return 0;
        }

        public int GetGroupInterval()
        {
            if (LanguageCount < 1)
            {
                return 0;
            }
            
            // This is the total number of images held per language, and it is 0 while
            // LanguageCount is below 1.
            return Images[0].Count;
        }

        public List<List<byte[]>> Images;
    }
}
