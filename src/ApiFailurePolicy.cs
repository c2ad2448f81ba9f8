/*
 * Sorts request methods into replayable or not, and turns gateway diagnostic text into messages
 * for the user.
 */
using System;

namespace ZentaTra
{
    /// <summary>
    /// Keeps ambiguous write outcomes conservative while preserving useful guidance for safe reads.
    /// Callers must keep the local session until the server explicitly rejects it.
    /// </summary>
    internal static class ApiFailurePolicy
    {
        public static bool CanReplay(string method)
        {
            // GET and HEAD, in any letter case, return true. Every other method, such as POST,
            // returns false.
            return string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase)
                || string.Equals(method, "HEAD", StringComparison.OrdinalIgnoreCase);
        }

        public static string Describe(string diagnostic)
        {
            // Checks run in this order and match substrings, so a diagnostic holding several
            // markers gets the first matching message. An unrecognised diagnostic is returned
            // unchanged.
            if (diagnostic.Contains("response not confirmed"))
                return "Сервер мог обработать запрос, но ответ не получен. Автоматический повтор остановлен для защиты сессии. Сохранённая сессия не удалена.";
            if (diagnostic.Contains("invalid response"))
                return "Шлюзы ZentaTra вернули некорректный ответ. Повторите попытку позже.";
            if (diagnostic.Contains("API connection failed") || diagnostic.Contains("no API gateway responded"))
                return "Не удалось связаться со шлюзами ZentaTra. Сохранённая сессия не удалена. Проверьте сеть и повторите попытку.";
            return diagnostic;
        }
    }
}
