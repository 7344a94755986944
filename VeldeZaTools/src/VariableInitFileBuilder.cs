using System.IO;

namespace VeldeZa.Tools
{
    /// <summary>
    /// Builds the variable-init file, the initial device memory: the word image of
    /// DeviceAddressController, written with its writers and saved whole, so that
    /// DeviceAddressController.Initial loads exactly what the compile wrote.
    /// </summary>
    public class VariableInitFileBuilder : DeviceAddressController
    {
        public void Save(string savePath)
        {
            File.WriteAllBytes(savePath, Data);
        }
    }
}
