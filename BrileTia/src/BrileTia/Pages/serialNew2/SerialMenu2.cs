/*
 * Renders a three-column picker over the car list the API returns: brands, then the models of the
 * picked brand, then the variants of the picked model. Load fetches the list once after the first
 * render, builds the sorted brand list and restores any selection handed in through
 * SelectedBrandAndItem. Clicks toggle selectedBrand and selectedModel in BuildRenderTree; a
 * variant click goes through SelectItem, which stores the car in SerialSelectorService and reports
 * the brand and car to the parent through SelectedBrandAndItemChanged.
 */
using API;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BrileTia.Pages.serialNew2
{
    public class SerialMenu2 : ComponentBase
    {
        [Inject]
        private NavigationManager navigationManager { get; set; }

        [Inject]
        private SerialSelectorService serialSelectorService { get; set; }

        [Inject]
        private CryptoService cryptoService { get; set; }

        [Inject]
        private windowBrowser mainWindow { get; set; }

        [Inject]
        private ApiService api { get; set; }

        [Parameter]
        public (string brand, ICar item)? SelectedBrandAndItem { get; set; }

        [Parameter]
        public EventCallback<(string brand, ICar item)?> SelectedBrandAndItemChanged { get; set; }

        /// <summary>
        /// Distinct brand names from Menu in ascending order; empty until Load finishes.
        /// </summary>
        public List<string> Brands { get; set; } = new List<string>();
        /// <summary>
        /// Null until the API call succeeds, and BuildRenderTree draws nothing while it is null, so
        /// a failed load leaves the component blank.
        /// </summary>
        public List<ICar> Menu { get; private set; } = null;

        /// <summary>
        /// Loading starts after the first render rather than in initialization, so the first pass
        /// always renders the empty component.
        /// </summary>
        protected override void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);

            if (firstRender)
            {
                Load();
            }
        }

        /// <summary>
        /// This is async void, started from the first render, so nothing observes it: an error
        /// from the brand API is caught and written to the console here, and the menu stays empty.
        /// </summary>
        async private void Load()
        {
            try
            {
                Console.WriteLine("Loading menu for Briletia");
                var client = api.getClient();
                api.RefreshActivity();
                Menu = await client.ApiBrandsAsync(api.sessionID);
                // With cars from brands B, A, B, Brands becomes [A, B].
                Brands = Menu.Select(a => a.Brand).Distinct().OrderBy(a => a).ToList();
                // A selection passed in by the parent reopens its brand column and item, which is
                // how the menu comes back in the same place after the window is closed.
                if (SelectedBrandAndItem != null)
                {
                    selectedBrand = SelectedBrandAndItem.Value.brand;
                    selectedItem = SelectedBrandAndItem.Value.item;
                }
                // A re-render is requested explicitly because this method runs outside the
                // component's own lifecycle awaits, so nothing else would redraw after the fetch.
                StateHasChanged();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return;
        }

        /// <summary>
        /// Clicking the open brand closes it by setting the brand to empty; any brand click also
        /// drops the item and sets the model to null, which hides the variant column.
        /// </summary>
        private void SelectBrand(string brand)
        {
            if (selectedBrand == brand)
                selectedBrand = "";
            else
                selectedBrand = brand;
            selectedItem = null;
            selectedModel = null;
        }
        /// <summary>
        /// Clicking the open model again sets it to empty rather than null, so the variant column
        /// stays drawn but lists only cars whose model matches that empty value.
        /// </summary>
        private void SelectModel(string model)
        {
            if (selectedModel == model)
                selectedModel = "";
            else
                selectedModel = model;
        }
        private void SelectCar(string car)
        {
            if (selectedCar == car)
                selectedCar = "";
            else
                selectedCar = car;
        }

        private ICar selectedItem;

        private string selectedBrand = "";
        private string selectedModel = "";
        private string selectedCar = "";

        /// <summary>
        /// Toggles the item, then publishes it both to SerialSelectorService and to the parent; a
        /// second click on the same item sends a null car, which the parent treats as no selection.
        /// </summary>
        private async Task SelectItem(ICar item)
        {
            if (selectedItem == item)
                selectedItem = null;
            else
                selectedItem = item;
            try
            {
                serialSelectorService.SelectedCar = selectedItem;

                // The parameter property is written directly so the value passed to the callback
                // carries the current brand with the item.
                SelectedBrandAndItem = (selectedBrand, selectedItem);
                await SelectedBrandAndItemChanged.InvokeAsync(SelectedBrandAndItem);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Draws nothing while Menu is null; otherwise the brand column always shows, and the model
        /// and variant columns depend on the current selection.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (Menu != null)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "interfaceMenuContainer");
                if (Brands != null)
                {

                    builder.OpenElement(2, "div");
                    builder.AddAttribute(3, "class", "menuColumn");

                    foreach (string brand in Brands)
                    {
                        builder.OpenElement(4, "div");
                        // The open brand gets the active class; the other classes apply to every
                        // brand.
                        builder.AddAttribute(5, "class", (selectedBrand == brand ? "active" : "") + " item itemName");

                        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectBrand(brand)));

                        builder.AddContent(7, brand);

                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }
                // Models are listed only while a brand is open.
                if (selectedBrand != "")
                {

                    builder.OpenElement(8, "div");
                    builder.AddAttribute(9, "class", "menuColumn");

                    // Cars of the open brand are grouped by model, one row per model in key order;
                    // the first car in each group supplies the model name and the subtext.
                    foreach (var group in Menu.Where(a => a.Brand == selectedBrand).GroupBy(x => x.Model).OrderBy(g => g.Key))
                    {
                        var firstItem = group.First();
                        builder.OpenElement(10, "div");
                        builder.AddAttribute(11, "class", (selectedModel == firstItem.Model ? "active" : "") + " item");

                        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectModel(firstItem.Model)));

                        builder.OpenElement(13, "div");
                        builder.AddAttribute(14, "class", "itemName");

                        builder.AddContent(15, firstItem.Model);

                        builder.CloseElement();
                        builder.AddMarkupContent(16, "\n                        ");
                        builder.OpenElement(17, "div");
                        builder.AddAttribute(18, "class", "subText");

                        builder.AddContent(19, firstItem.Car);

                        builder.CloseElement();

                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }
                // The variant column appears whenever the model is not null, so it is hidden only
                // after a brand click until a model is picked.
                if (selectedModel != null)
                {

                    builder.OpenElement(20, "div");
                    builder.AddAttribute(21, "class", "menuColumn");

                    // Each row is one car matching both the open brand and the open model,
                    // labelled by its variant.
                    foreach (var item in Menu.Where(x => x.Brand == selectedBrand && x.Model == selectedModel) ?? Enumerable.Empty<ICar>())
                    {
                        builder.OpenElement(22, "div");
                        builder.AddAttribute(23, "class", "item");
                        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await SelectItem(item)));

                        builder.OpenElement(25, "div");
                        builder.AddAttribute(26, "class", "itemName");

                        builder.AddContent(27, item.Variant);

                        builder.CloseElement();

                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }
                builder.CloseElement();

            }
        }
    }
}
