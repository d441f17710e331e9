/*
 * Immutable record holding one model's brand, names, type, kWh figure and optional availability
 * date.
 */
using System;

namespace Application.Dtos;

public sealed record EnergyStarModelDto(
    string Brand,
    string ModelName,
    string ModelNumber,
    string Type,
    double TecKwh,
    DateOnly? DateAvailable);
