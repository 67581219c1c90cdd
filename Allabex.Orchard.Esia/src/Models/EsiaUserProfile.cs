using System;
using System.Security.Claims;

namespace Allabex.Orchard.Esia.Models;

/// <summary>
/// Поля профиля пользователя, получаемые из ЕСИА
/// </summary>
public class EsiaUserProfile : IEquatable<EsiaUserProfile>
{
    /// <summary>
    /// ФИО
    /// </summary>
    public string FIO { get; set; }

    /// <summary>
    /// СНИЛС
    /// </summary>
    public string SNILS { get; set; }

    /// <summary>
    /// ИНН
    /// </summary>
    public string INN { get; set; }

    /// <summary>
    /// ОГРН или ОГРНИП регистрации ИП
    /// </summary>
    public string OGRNS { get; set; }

    /// <summary>
    /// Дата обновления параметров профиля
    /// </summary>
    public DateTime UpdatedAt { get; set; }

    /// <summary>
    /// Profiles are equal when the four identity fields match. UpdatedAt is ignored, so a refreshed
    /// profile with the same data counts as unchanged.
    /// </summary>
    public bool Equals(EsiaUserProfile other) => string.Equals(
            this.FIO, other.FIO) &&
            string.Equals(this.SNILS, other.SNILS) &&
            string.Equals(this.INN, other.INN) &&
            string.Equals(this.OGRNS, other.OGRNS);

    /// <summary>
    /// Like Equals, the hash leaves out UpdatedAt.
    /// </summary>
    public override int GetHashCode() => FIO?.GetHashCode() ?? 0 ^ SNILS?.GetHashCode() ?? 0 ^ INN?.GetHashCode() ?? 0 ^ OGRNS?.GetHashCode() ?? 0;
}
