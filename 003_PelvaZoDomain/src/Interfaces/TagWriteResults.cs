using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

// Retorno para uma unica escrita de tag fisica em um arquivo de audio.
public record TagWriteResult(int TrackId, bool Success, string? ErrorMessage);

// Agrega contadores e detalhes por faixa de um lote de gravações de tags.
public record BulkTagWriteResult(int Succeeded, int Failed, IReadOnlyList<TagWriteResult> Failures);
