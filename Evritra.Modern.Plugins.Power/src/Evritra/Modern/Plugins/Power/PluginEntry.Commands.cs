namespace Evritra.Modern.Plugins.Power
{
    public partial class PluginEntry
    {
        private const string CONTRACT_POWER = "SystemManagement.Power";

        /// <summary>
        /// Each command is registered under the name its handler writes as the response's DataType.
        /// </summary>
        private void RegisterRequestCommandHandler()
        {
            _commandMapper.RegisterRequestCommandHandler(CONTRACT_POWER, "Get-Capability", ContractResponder.GetCapability);
            _commandMapper.RegisterRequestCommandHandler(CONTRACT_POWER, "Get-AllPowerSettings", ContractResponder.GetAllPowerSettings);
            _commandMapper.RegisterRequestCommandHandler(CONTRACT_POWER, "Set-PowerSettings", ContractResponder.SetPowerSettings);
        }
    }
}
