using System.Net.Http;
using System.Net.Http.Headers;

namespace Cydetra.Service.Server;

/// <summary>
/// HTTP-обращения к серверу с запасным адресом.
/// Если основной адрес — сервер по умолчанию, при timeout/reset сокета запрос повторяется
/// через запасной адрес.
/// </summary>
public static class ServerHttp
{
    public const string FallbackServer = "https://fallback.example/api/v1";

    /// <summary>Базы по порядку: <c>primary</c>, и если это адрес по умолчанию — ещё fallback.</summary>
    public static IReadOnlyList<string> Bases(string primary)
    {
        var b = primary.TrimEnd('/');
        // Only the exact default address, ignoring case, gets the fallback; custom servers get a
        // single base.
        if (!string.Equals(b, "https://primary.example/v1", StringComparison.OrdinalIgnoreCase))
            return [b];
        return [b, FallbackServer];
    }

    /// <summary>
    /// Отправляет запрос, заданный по пути: <paramref name="make"/> получает базу — клиенту нужен
    /// новый экземпляр <see cref="HttpRequestMessage"/> (повторная отправка занятого запроса запрещена).
    /// <paramref name="attempts"/> — суммарный бюджет попыток с чередованием баз.
    /// Технические ошибки (timeout/reset/TLS) — чередуем базы; ответ любого HTTP-кода возвращаем как есть.
    /// </summary>
    public static async Task<HttpResponseMessage> SendAsync(HttpClient http, IReadOnlyList<string> bases,
        Func<string, HttpRequestMessage> make, int attempts, CancellationToken ct)
    {
        Exception? last = null;
        for (var i = 0; i < attempts; i++)
        {
            // Bases alternate by attempt number. With two bases, attempts 0, 1, 2 use primary,
            // fallback, primary.
            var baseUrl = bases[i % bases.Count].TrimEnd('/') + "/";
            try
            {
                return await http.SendAsync(make(baseUrl), ct);
            }
            catch (HttpRequestException ex)
            {
                last = ex;
            }
            catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
            {
                last = ex;
            }
            if (i + 1 < attempts)
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(1 << i, 8)), ct);
        }
        // This throws a plain HttpRequestException even when attempts is zero, with last null, so
        // the message is "нет связи".
        throw new HttpRequestException(last is TaskCanceledException ? "сервер не ответил вовремя" : last?.Message ?? "нет связи", last);
    }
}
