/*
 * Holds read, write and entry counts that each default to 1, plus an OperationSetting list that
 * starts empty rather than null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace VeldeZa.Tools
{
    public class OperationSettingsConfig
    {
        public int ReadCount { get; set; } = 1;
        public int WriteCount { get; set; } = 1;
        public int EntryCount { get; set; } = 1;
        public List<OperationSetting> Settings { get; set; } = new();
    }
}
