namespace Belsatra;

/// <summary>
/// Off is listed first, so it is the zero value: a default-initialized or unassigned state field
/// reads as Off.
/// </summary>
public enum PowerState
{
    /// <summary>Не подключены: VPN выключен или процесс не запущен.</summary>
    Off,
    /// <summary>Запускается процесс либо устанавливается соединение.</summary>
    Connecting,
    /// <summary>Подключены.</summary>
    Connected,
    /// <summary>Выполняется штатный Stop: отправлен RESTART, ждём выхода процесса.</summary>
    Disconnecting,
    /// <summary>Stop не получил RESTART или процесс не завершился в таймаут.</summary>
    StopFailed,
    /// <summary>Срок действия ключа истёк — VPN перешёл в Stop. Требует перезапуска приложения для очистки.</summary>
    Expired,
}
