namespace PelreRia.Infoclinica.Launcher;

public sealed partial class LauncherForm
{
    /// <summary>
    /// Probes the update source and installs its release. At startup the client then starts
    /// when the installation is ready and the update did not fail; the button's check never
    /// starts it.
    /// </summary>
    private async Task CheckAsync(bool startup)
    {
        if (_busy) return;
        _busy = true;
        _check.Enabled = _launch.Enabled = false;
        SetServerStatus(UpdateServerStatus.Checking);
        _status.Text = "Проверка обновлений...";
        var failed = false;
        try
        {
            var probe = await StartupProbe.CheckAsync(_config.UpdateSource,
                TimeSpan.FromMilliseconds(StartupTimeoutMilliseconds));
            if (probe.Status == UpdateProbeStatus.Online)
            {
                SetServerStatus(UpdateServerStatus.Online);
                Log("Сервер обновлений доступен, последний релиз " + probe.LatestReleaseId + ".");
                // Closing is refused while files are copied.
                _installing = true;
                string release;
                try
                {
                    release = await Task.Run(SynchronizeWithProgress);
                }
                finally
                {
                    _installing = false;
                    // The engine's log and progress lines wait in this thread's queue. Even when
                    // the install has ended before the await, they are shown before the outcome
                    // and before the launcher may close.
                    await Task.Yield();
                }
                _status.Text = "Проверка обновлений завершена";
                _detail.Text = "Установлен релиз " + release;
            }
            else
            {
                // A timeout counts as no connection; the local installation is used as it is.
                SetServerStatus(UpdateServerStatus.Offline);
                Log(probe.Status == UpdateProbeStatus.Timeout
                    ? "Сервер обновлений не ответил за " + StartupTimeoutMilliseconds / 1000 + " с."
                    : "Сервер обновлений недоступен: " + _config.UpdateSource);
                _status.Text = "Нет связи с сервером обновлений";
                _detail.Text = "Используется локальная версия";
            }
        }
        catch (Exception exception)
        {
            failed = true;
            Log("ОШИБКА ОБНОВЛЕНИЯ: " + exception.Message);
            _status.Text = "Не удалось установить обновление";
            _detail.Text = exception.Message;
        }
        finally
        {
            _busy = false;
            _check.Enabled = _launch.Enabled = true;
        }

        if (startup && !failed && LocalInstallationReady())
            LaunchApplication();
    }
}
