/*
 * One person of the register, as Db stores it and the badge placeholders read it. Strings are
 * never null (the views call Contains on them); dates are optional; Foto holds the JPEG bytes that
 * UiKit.PrepararFoto gives, or null when there is no photo.
 */
using System;

namespace WCracha.Models;

/// <summary>Pessoa cadastrada (dados do crachá).</summary>
public class Person
{
    /// <summary>0 = ainda não gravada.</summary>
    public int Id { get; set; }
    public string Nome { get; set; } = "";
    public string PrimeiroNome { get; set; } = "";
    public string CargoFuncao { get; set; } = "";
    public string Setor { get; set; } = "";
    public string Cpf { get; set; } = "";
    public string Rg { get; set; } = "";
    public string Pai { get; set; } = "";
    public string Mae { get; set; } = "";
    public string CodBarra { get; set; } = "";
    public DateTime? DataNasc { get; set; }
    public DateTime? DataAdmissao { get; set; }
    public DateTime? Validade { get; set; }
    public bool Imprime { get; set; } = true;
    public byte[]? Foto { get; set; }

    /// <summary>
    /// Campos oferecidos como {CAMPO} no editor, com os nomes das colunas da planilha.
    /// </summary>
    public static readonly string[] Campos =
    [
        "NOME", "PRIMEIRO_NOME", "CARGO_FUNCAO", "SETOR", "DATA_ADMISSAO", "DATA_NASC",
        "CPF", "RG", "PAI", "MAE", "VALIDADE", "CODBARRA", "ID"
    ];

    /// <summary>Pessoa de exemplo com todos os campos preenchidos (prévias e planilha modelo).</summary>
    public static Person Exemplo() => new()
    {
        Id = 1,
        Nome = "Maria Aparecida dos Santos",
        PrimeiroNome = "Maria",
        CargoFuncao = "Analista Administrativo",
        Setor = "Recursos Humanos",
        Cpf = "123.456.789-09",
        Rg = "12.345.678-9",
        Pai = "José dos Santos",
        Mae = "Ana Aparecida dos Santos",
        CodBarra = "000123456789",
        DataNasc = new DateTime(1990, 5, 14),
        DataAdmissao = new DateTime(2020, 3, 2),
        Validade = new DateTime(2027, 12, 31),
        Imprime = true
    };
}
