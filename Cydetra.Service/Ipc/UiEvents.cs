/*
 * Serializes agent messages to JSON once and hands the text to every Published subscriber. Publish
 * also logs the text and flags it as non-status, while PublishStatus sends the status unlogged
 * with the flag set.
 */
using Microsoft.Extensions.Logging;
using Cydetra.Core;

namespace Cydetra.Service.Ipc;

/// <summary>Рассылка сообщений Агента по локальной шине Agent→UI.</summary>
public sealed class UiEvents(ILogger<UiEvents> log)
{
    public event Action<string, bool>? Published;

    public void Publish(object message)
    {
        var json = CydetraJson.Serialize(message);
        log.LogInformation("Интерфейсу: {Json}", json);
        Published?.Invoke(json, false);
    }

    public void PublishStatus(object status)
    {
        Published?.Invoke(CydetraJson.Serialize(status), true);
    }
}
