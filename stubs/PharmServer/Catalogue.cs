using System.Text.Json;

namespace PharmServer;

/// <summary>The medicine catalogue shared by every shop, seeded from medicines.json.</summary>
public sealed class Catalogue
{
    private readonly object _gate = new();
    private readonly List<Medicine> _medicines = [];

    public Catalogue(string seedFile)
    {
        var seed = JsonSerializer.Deserialize<List<NewMedicine>>(File.ReadAllText(seedFile), JsonSerializerOptions.Web) ?? [];
        foreach (var m in seed) _medicines.Add(Make(m));
    }

    /// <summary>Letters and digits only, lower-cased: the client's Catalog.Key.</summary>
    public static string Key(string? text) =>
        new([.. (text ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant)]);

    /// <summary>Medicines whose name or composition contains the query; names starting with it first.</summary>
    public List<Medicine> Search(string? q, int limit)
    {
        var key = Key(q);
        lock (_gate)
        {
            return _medicines
                .Where(m => Key(m.Name).Contains(key, StringComparison.Ordinal)
                            || Key(m.Composition).Contains(key, StringComparison.Ordinal))
                .OrderBy(m => Key(m.Name).StartsWith(key, StringComparison.Ordinal) ? 0 : 1)
                .ThenBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
                .Take(Math.Clamp(limit, 1, 200))
                .ToList();
        }
    }

    /// <summary>Medicines whose name has the same key as the one given; none for an empty key.</summary>
    public List<Medicine> SameName(string? name)
    {
        var key = Key(name);
        if (key.Length == 0) return [];
        lock (_gate) return _medicines.Where(m => Key(m.Name) == key).ToList();
    }

    /// <summary>Adds a medicine, or answers the one already filed under the same name key.</summary>
    public MedicineAdded Add(NewMedicine medicine)
    {
        var key = Key(medicine.Name);
        if (key.Length == 0) throw new Refusal(400, "Type the medicine's name.");
        lock (_gate)
        {
            var there = _medicines.FirstOrDefault(m => Key(m.Name) == key);
            if (there is not null) return new MedicineAdded(there, true);
            var added = Make(medicine);
            _medicines.Add(added);
            return new MedicineAdded(added, false);
        }
    }

    private static Medicine Make(NewMedicine m) =>
        new(Guid.NewGuid(), (m.Name ?? "").Trim(), m.Composition?.Trim(), m.Manufacturer?.Trim(), m.Pack?.Trim(),
            m.Form?.Trim(), m.Schedule?.Trim(), m.Mrp, m.Hsn?.Trim(), m.GstRate, false);
}
