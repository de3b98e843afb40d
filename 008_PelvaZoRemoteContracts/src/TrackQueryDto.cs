using System.Text.Json.Serialization;

namespace PelvaZo.Remote.Contracts;

/// <summary>
/// Parâmetros de consulta para listagem de faixas no cliente.
/// </summary>
/// <param name="Query">Termo de busca livre.</param>
/// <param name="Filter">Filtro de seleção de biblioteca.</param>
/// <param name="Sort">Campo de ordenação.</param>
/// <param name="SortDescending">Define se ordenação é decrescente.</param>
/// <param name="Page">Índice da página.</param>
/// <param name="PageSize">Tamanho da página.</param>
public sealed record TrackQueryDto(
    string? Query,
    LibraryFilterDto Filter,
    string? Sort,
    bool SortDescending,
    int Page,
    int PageSize);
