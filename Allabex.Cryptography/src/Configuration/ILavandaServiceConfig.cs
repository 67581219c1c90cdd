namespace Allabex.Cryptography.Configuration
{
    /// <summary>
    /// Конфигурация подключения к сервису точного времени LavandaService
    /// </summary>
    public interface ILavandaServiceConfig
    {
        /// <summary>
        /// Признак необходимости точного времени
        /// </summary>
        bool Enabled { get; set; }

        /// <summary>
        /// Адрес подключения к LavandaService
        /// </summary>
        string Address { get; set; }

        /// <summary>
        /// Режим отладки
        /// </summary>
        bool DebugMode { get; set; }

        /// <summary>
        /// Путь к месту расположения lavandaclient.exe/lavandaclient
        /// </summary>
        string InstallPath { get; set; }

        /// <summary>
        /// Определяет команду которой надо передавать параметры. 
        /// команда addCryptoApiHosts или addUcstHost.
        /// </summary>
        CryptoModuleMod Mod { get; set; }
    }
}
