/*
 * Renders one labelled dropdown that edits a single entry of a string dictionary passed in by the
 * parent. On initialization it makes sure keys exist for the name and, when the config translates
 * that name, for the translated key. The Value property reads and writes the translated key and
 * calls api.CallRefresh after every set attempt. The render tree builds a description block and a
 * select whose options come from the config's coding lists.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrileTia.Pages.esp;

public class EspControl : ComponentBase
{
    protected override void OnAfterRender(bool firstRender)
    {
        base.OnAfterRender(firstRender);
    }

    [Parameter]
    public Index.ESPConfig config { get; set; }
    
    [Parameter]
    public Dictionary<string, string> req { get; set; }
    
    [Inject]
    private ApiService api { get; set; }

    [Parameter]
    public string name { get; set; }
    
    bool popupshow = true;

    private void reportChange()
    {
    }

    protected override async Task OnInitializedAsync()
    {
        // Keys are added to the parent's dictionary object itself, so the parent sees both keys
        // before any selection is made, and a value that is already there is kept rather than
        // reset.
        if (!req.ContainsKey(name))
        {
            req.Add(name, "");
        }
        if (config.Translations.ContainsKey(name))
        {
            if (!req.ContainsKey(config.Translations[name]))
            {
                req.Add(config.Translations[name], "");
            }
        }
    }

    private string isred()
    {
        var d = req[config.Translations[name]];
        if (d == null) return "red";
        if (d == "") return "red";
        return "green";
    }

    private List<String> GetValuesForCoding(string name)
    {
        // A coding with no configured list yields an empty list, so the select renders with no
        // options.
        if (!config.PossibleValuesForCoding.ContainsKey(name))
        {
            return new List<String>();
        }
        return config.PossibleValuesForCoding[name];
    }

    private string GetDescriptionForCoding(string name)
    {
        if (!config.DescriptionForCoding.ContainsKey(name))
        {
            return string.Empty;
        }
        return config.DescriptionForCoding[name];
    }
    

    /// <summary>
    /// A read returns an empty string when the name has no translation or the translated key is
    /// absent, and a write in those cases is dropped while the refresh still runs.
    /// </summary>
    public string? Value
    {
        get
        {
            if (!config.Translations.ContainsKey(name))
            {
                return "";
            }

            if (!req.ContainsKey(config.Translations[name]))
            {
                return "";
            }
            return req[config.Translations[name]];
        }
        set
        {
            if (!config.Translations.ContainsKey(name))
            {
                api.CallRefresh();
                return;
            }

            if (!req.ContainsKey(config.Translations[name]))
            {
                api.CallRefresh();
                return;
            }
            req[config.Translations[name]] = value;
            api.CallRefresh();
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "espDescription");
        builder.OpenElement(4, "strong");
        builder.AddContent(5, name);
        builder.CloseElement();
        builder.AddMarkupContent(6, "\n        ");
        builder.OpenElement(7, "div");
        builder.AddContent(8, GetDescriptionForCoding(name));
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(9, "\n    ");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "methodActions");
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "formField");
        builder.OpenElement(14, "label");
        builder.AddContent(15, name);
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n            ");

        builder.OpenElement(17, "select");
        // The binder's setter goes through Value, so a choice is stored under the translated key:
        // if the name "A" translates to "B", the choice is written to req["B"].
        // SetUpdatesAttributeName keeps the rendered value attribute in step with the DOM.
        builder.AddAttribute(18, "value", BindConverter.FormatValue(Value));
        builder.AddAttribute(19, "onchange", EventCallback.Factory.CreateBinder(this, newValue => Value = newValue, Value));
        builder.SetUpdatesAttributeName("value");
        foreach (var option in GetValuesForCoding(name))
        {
            builder.OpenElement(20, "option");
            builder.AddAttribute(21, "value", option);
            builder.AddContent(22, option);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
