using System;
using System.Collections.Generic;
using System.Linq;

namespace DeskPals.App.Pets;

/// <summary>What a click does. Each pal has its own action (set by the person, or forced where its
/// flavour demands one); anything it can't do falls back to Nothing.</summary>
public static class PetActions {
    public sealed record Choice(string Id, string Label);

    public static readonly IReadOnlyList<Choice> All = [
        new("none", "Nothing"),
        new("taskmgr", "Task Manager"),
        new("notebook", "Notebook"),
        new("pethouse", "Pet house"),
        new("downloads", "Downloads"),
        new("calc", "Calculator"),
        new("settings", "Settings"),
    ];

    /// <summary>Whether the pal is one of the built-in characters.</summary>
    public static bool ClickIsBuiltIn(string palName) =>
        palName is "Nerd" or "Lily" or "Pip" or "Boo" or "Dot" or "Bumble" or "Nugget" or "Maple";

    /// <summary>Turns a typed address into something worth opening — adds the missing scheme,
    /// then keeps it only if it really is a website, so a click can never run an arbitrary
    /// program off what somebody typed. Null when the text isn't a URL at all.</summary>
    public static string? NormalizeUrl(string? text) {
        text = text?.Trim();
        if (string.IsNullOrEmpty(text)) return null;
        // Text without "://" gets https prepended, so a bare host name becomes an https address.
        if (!text.Contains("://", StringComparison.Ordinal)) text = "https://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)) return null;
        // Any scheme but http or https is rejected, so file and other local schemes can never be
        // opened.
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return null;
        // An address with no host is refused; otherwise the parsed, normalised form is returned.
        return uri.Host.Length > 0 ? uri.ToString() : null;
    }

    /// <summary>The action a pal is stuck with, or null when the person may choose.</summary>
    public static string? Fixed(string palName) => palName switch {
        "Boo" => "taskmgr",
        "Nerd" => "notebook",
        "Pip" => "none",
        _ => null,
    };

    /// <summary>The action to run for a pal, given the choices the person has made. For a pal
    /// whose action is Fixed, that always wins; otherwise this is the saved pick, or Nothing when
    /// there is none. An unknown id falls back too, so a build that loses a window can't strand a
    /// pal on an action that no longer exists.</summary>
    public static string Effective(IReadOnlyDictionary<string, string> chosen, string palName) {
        string? id;
        // A fixed action is returned before the saved choice is even looked at.
        if (Fixed(palName) is { } fixed_) return fixed_;
        if (!chosen.TryGetValue(palName, out id)) return "none";
        // Any id listed in All is kept as saved.
        if (All.Any(c => c.Id == id)) return id;
        // an "app:…" action is kept as it is
        return id.StartsWith("app:", StringComparison.Ordinal) && id.Length > 4 ? id : "none";
    }
}
