/*
 * Collects a billing address for a checkout, pre-filling from and saving back to the
 * BillingAddress held by the parent CheckoutWindow. The layout is a full-name block and a two-line
 * address block. Below them are two rows of two columns: city beside state/province, and postal
 * code beside country. A US country uses a state dropdown, any other a free-text province field,
 * and ToggleStateProvince switches between them when the country changes. On save,
 * AdditionalValidation checks the state or province before the address is stored and the window
 * moves on to payment info; cancel closes the window on idle.
 */
using ZenbeLio.Agg;
using ZenbeLio.Agg.UI;
using ZenbeLio.MatterControl.CustomWidgets;
using ZenbeLio.VectorMath;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace ZenbeLio.MatterControl.Plugins.AuthenticationPlugin
{
	public class CheckoutAddressForm : AuthenticationFormBase
	{
		/// <summary>
		/// Its checkoutRequestData.BillingAddress is both the source of the initial values and the
		/// destination on save, so it must be non-null for either.
		/// </summary>
		CheckoutWindow parentCheckoutWindow;

		Button cancelButton;
		Button saveButton;

		MHTextEditWidget fullnameField;
		MHTextEditWidget addressOneField;
		MHTextEditWidget addressTwoField;
		MHTextEditWidget cityField;
		MHTextEditWidget provinceField;
		MHTextEditWidget zipField;

		AnchoredDropDownList countryPulldown;
		AnchoredDropDownList statePulldown;

		TextWidget fullnameErrorMessage;
		TextWidget addressErrorMessage;
		TextWidget cityErrorMessage;
		TextWidget stateErrorMessage;
		TextWidget zipErrorMessage;
		TextWidget countryErrorMessage;

		TextWidget processingMessage;

		public CheckoutAddressForm(CheckoutWindow parentCheckoutWindow)
			: base("Enter your Billing Address", parentCheckoutWindow)
		{
			this.parentCheckoutWindow = parentCheckoutWindow;

			// Reads the widgets created in AddFormElements, so those must already exist when this
			// line runs.
			PopulateFieldValues();
		}

		/// <summary>
		/// Only name, first address line, city and postal code get the shared string validators, so
		/// the second address line may stay blank. State/province is checked in
		/// AdditionalValidation instead, because which widget holds it depends on the country.
		/// </summary>
		protected override void SetFormValidation()
		{
			formFields.Add(new FormField(fullnameField, fullnameErrorMessage, stringValidationHandlers));
			formFields.Add(new FormField(addressOneField, addressErrorMessage, stringValidationHandlers));
			formFields.Add(new FormField(cityField, cityErrorMessage, stringValidationHandlers));
			formFields.Add(new FormField(zipField, zipErrorMessage, stringValidationHandlers));
		}

		protected override void AddHandlers()
		{
			// Nothing is written on cancel; BillingAddress is only changed in DoSubmitForm.
			cancelButton.Click += (sender, e) =>
			{
				parentCheckoutWindow.CloseOnIdle();
			};

			saveButton.Click += (sender, e) =>
			{
				SubmitForm(sender, e);
			};
		}

		protected void PopulateFieldValues()
		{
			// Null stored values become empty strings, so the edit widgets never receive null.
			fullnameField.Text = parentCheckoutWindow.checkoutRequestData.BillingAddress.Recipient ?? "";
			addressOneField.Text = parentCheckoutWindow.checkoutRequestData.BillingAddress.AddressOne ?? "";
			addressTwoField.Text = parentCheckoutWindow.checkoutRequestData.BillingAddress.AddressTwo ?? "";
			cityField.Text = parentCheckoutWindow.checkoutRequestData.BillingAddress.City ?? "";
			zipField.Text = parentCheckoutWindow.checkoutRequestData.BillingAddress.PostalCode ?? "";
			// A null CountryCode also counts as not US here, so a stored State goes into the
			// province field, while the country dropdown then defaults to US below.
			if (parentCheckoutWindow.checkoutRequestData.BillingAddress.CountryCode != "US")
			{
				provinceField.Text = parentCheckoutWindow.checkoutRequestData.BillingAddress.State ?? "";
			}
			// For a US address the stored State is selected in the dropdown instead; a null State
			// leaves the dropdown untouched.
			if (parentCheckoutWindow.checkoutRequestData.BillingAddress.CountryCode != null && parentCheckoutWindow.checkoutRequestData.BillingAddress.CountryCode == "US" && parentCheckoutWindow.checkoutRequestData.BillingAddress.State != null)
			{
				statePulldown.SelectedValue = parentCheckoutWindow.checkoutRequestData.BillingAddress.State;
			}
			if (parentCheckoutWindow.checkoutRequestData.BillingAddress.CountryCode != null)
			{
				countryPulldown.SelectedValue = parentCheckoutWindow.checkoutRequestData.BillingAddress.CountryCode;
			}
			else
			{
				// With no stored country US is preselected, which matches the state dropdown being
				// visible and the province field hidden when they are created.
				countryPulldown.SelectedValue = "US";
			}
		}

		protected override void AddFormElements()
		{
			// Supplies the state and country code dictionaries passed to CreateDropdown.
			DataLists dataLists = new DataLists();

			cancelButton = textImageButtonFactory.Generate("Cancel");
			saveButton = textImageButtonFactory.Generate("Save & Continue");

			linkButtonFactory.fontSize = 10;

			FlowLayoutWidget fullnameContainer = new FlowLayoutWidget(FlowDirection.TopToBottom, HAnchor.ParentLeftRight, VAnchor.FitToChildren);
			fullnameContainer.HAnchor = HAnchor.ParentLeftRight;

			GuiWidget fullnameLabel = LabelGenerator("Full Name", 12, 28);
			fullnameContainer.AddChild(fullnameLabel);

			FlowLayoutWidget fullnameFieldHolder = new FlowLayoutWidget(FlowDirection.LeftToRight, HAnchor.ParentLeftRight, VAnchor.FitToChildren);
			fullnameFieldHolder.HAnchor = HAnchor.ParentLeftRight;

			// The tabIndex values 0 to 5 run through name, address one, address two, city,
			// province and postal code, in that order.
			fullnameField = new MHTextEditWidget("", pixelWidth: 0, tabIndex: 0, messageWhenEmptyAndNotSelected: "Enter your full name");
			fullnameField.HAnchor = HAnchor.ParentLeftRight;
			fullnameFieldHolder.AddChild(fullnameField);
			fullnameFieldHolder.AddChild(new GuiWidget(5, 1, SizeLimitsToSet.None));
			fullnameFieldHolder.AddChild(new HorizontalSpacer());

			fullnameContainer.AddChild(fullnameFieldHolder);

			fullnameErrorMessage = ErrorMessageGenerator();
			fullnameContainer.AddChild(fullnameErrorMessage);

			formContainer.AddChild(fullnameContainer);

			FlowLayoutWidget basicAddressRow = new FlowLayoutWidget(FlowDirection.TopToBottom, HAnchor.ParentLeftRight, VAnchor.FitToChildren);
			basicAddressRow.HAnchor = HAnchor.ParentLeftRight;

			GuiWidget addressLabel = LabelGenerator("Address", 12, 28);

			addressOneField = new MHTextEditWidget("", pixelWidth: 0, tabIndex: 1, messageWhenEmptyAndNotSelected: "Enter street address");
			addressOneField.HAnchor = HAnchor.ParentLeftRight;
			addressTwoField = new MHTextEditWidget("", pixelWidth: 0, tabIndex: 2, messageWhenEmptyAndNotSelected: "");
			addressTwoField.HAnchor = HAnchor.ParentLeftRight;
			addressTwoField.Margin = new BorderDouble(0, 0, 0, 4);

			addressErrorMessage = ErrorMessageGenerator();

			basicAddressRow.AddChild(addressLabel);
			basicAddressRow.AddChild(addressOneField);
			basicAddressRow.AddChild(addressTwoField);
			basicAddressRow.AddChild(addressErrorMessage);

			formContainer.AddChild(basicAddressRow);
			/**********
			Add Inputs
			**********/
			FlowLayoutWidget mainRow1Container = new FlowLayoutWidget(FlowDirection.LeftToRight, HAnchor.ParentLeftRight, VAnchor.FitToChildren);
			mainRow1Container.HAnchor = HAnchor.ParentLeftRight;

			FlowLayoutWidget mainRow2Container = new FlowLayoutWidget(FlowDirection.LeftToRight, HAnchor.ParentLeftRight, VAnchor.FitToChildren);
			mainRow2Container.HAnchor = HAnchor.ParentLeftRight;

			FlowLayoutWidget columnAContainer = new FlowLayoutWidget(FlowDirection.TopToBottom, HAnchor.ParentLeftRight, VAnchor.FitToChildren);
			columnAContainer.HAnchor = HAnchor.ParentLeftRight;

			FlowLayoutWidget columnBContainer = new FlowLayoutWidget(FlowDirection.TopToBottom, HAnchor.ParentLeftRight, VAnchor.FitToChildren);
			columnBContainer.HAnchor = HAnchor.ParentLeftRight;

			FlowLayoutWidget columnCContainer = new FlowLayoutWidget(FlowDirection.TopToBottom, HAnchor.ParentLeftRight, VAnchor.FitToChildren);
			columnCContainer.HAnchor = HAnchor.ParentLeftRight;

			FlowLayoutWidget columnDContainer = new FlowLayoutWidget(FlowDirection.TopToBottom, HAnchor.ParentLeftRight, VAnchor.FitToChildren);
			columnDContainer.HAnchor = HAnchor.ParentLeftRight;

			GuiWidget row1ALabel = LabelGenerator("City", 12, 28);
			GuiWidget row1BLabel = LabelGenerator("State/Province", 12, 28);
			GuiWidget row2ALabel = LabelGenerator("Zip/Postal Code", 12, 28);
			GuiWidget row2BLabel = LabelGenerator("Country", 12, 28);

			cityField = new MHTextEditWidget("", pixelWidth: 0, tabIndex: 3, messageWhenEmptyAndNotSelected: "Enter city");
			cityField.HAnchor = HAnchor.ParentLeftRight;
			cityField.Margin = new BorderDouble(0, 4, 0, 4);
			cityErrorMessage = this.ErrorMessageGenerator();
			cityErrorMessage.HAnchor = HAnchor.ParentLeftRight;

			provinceField = new MHTextEditWidget("", pixelWidth: 0, tabIndex: 4, messageWhenEmptyAndNotSelected: "Enter state");
			provinceField.HAnchor = HAnchor.ParentLeftRight;
			provinceField.Margin = new BorderDouble(0, 4, 0, 4);
			// Hidden at first so the state dropdown shows. Both widgets share column B and
			// stateErrorMessage, and ToggleStateProvince decides which one is visible.
			provinceField.Visible = false;
			// The second argument reaches the dropdown as maxHeight: 200 for the state list
			// against 100 for countries.
			statePulldown = CreateDropdown(dataLists.GetStateCodes(), 200);
			statePulldown.HAnchor = HAnchor.ParentLeft;
			statePulldown.Width = 80;
			stateErrorMessage = ErrorMessageGenerator();
			stateErrorMessage.HAnchor = HAnchor.ParentLeftRight;

			zipField = new MHTextEditWidget("", pixelWidth: 0, tabIndex: 5, messageWhenEmptyAndNotSelected: "Enter postal code");
			zipField.HAnchor = HAnchor.ParentLeftRight;
			zipField.Margin = new BorderDouble(0, 4, 0, 4);
			zipErrorMessage = ErrorMessageGenerator();
			zipErrorMessage.HAnchor = HAnchor.ParentLeftRight;

			countryPulldown = CreateDropdown(dataLists.GetCountryCodes(), 100);
			// Any change of country swaps which of the two state/province widgets is visible.
			countryPulldown.SelectionChanged += ToggleStateProvince;
			countryPulldown.HAnchor = HAnchor.ParentLeft;
			countryPulldown.Width = 180;
			countryErrorMessage = ErrorMessageGenerator();
			countryErrorMessage.HAnchor = HAnchor.ParentLeftRight;

			columnAContainer.AddChild(row1ALabel);
			columnAContainer.AddChild(cityField);
			columnAContainer.AddChild(cityErrorMessage);

			columnBContainer.AddChild(row1BLabel);
			columnBContainer.AddChild(provinceField);
			columnBContainer.AddChild(statePulldown);
			columnBContainer.AddChild(stateErrorMessage);

			columnCContainer.AddChild(row2ALabel);
			columnCContainer.AddChild(zipField);
			columnCContainer.AddChild(zipErrorMessage);

			columnDContainer.AddChild(row2BLabel);
			columnDContainer.AddChild(countryPulldown);
			columnDContainer.AddChild(countryErrorMessage);

			mainRow1Container.AddChild(columnAContainer);
			// The 5-wide empty widgets keep a gap between the two columns of each row.
			mainRow1Container.AddChild(new GuiWidget(5, 1, SizeLimitsToSet.None));
			mainRow1Container.AddChild(columnBContainer);
			mainRow2Container.AddChild(columnCContainer);
			mainRow2Container.AddChild(new GuiWidget(5, 1, SizeLimitsToSet.None));
			mainRow2Container.AddChild(columnDContainer);

			formContainer.AddChild(mainRow1Container);
			formContainer.AddChild(mainRow2Container);

			FlowLayoutWidget row = new FlowLayoutWidget(FlowDirection.LeftToRight, HAnchor.ParentLeftRight, VAnchor.FitToChildren);
			row.HAnchor = HAnchor.ParentLeftRight;
			row.Margin = new BorderDouble(0, 0, 0, 6);

			// Empty until DoSubmitForm writes "Saving..." into it; drawn in the theme's primary
			// accent color.
			processingMessage = new TextWidget("", 0, 0, 12);
			processingMessage.AutoExpandBoundsToText = true;
			processingMessage.TextColor = ActiveTheme.Instance.PrimaryAccentColor;

			row.AddChild(processingMessage);
			formContainer.AddChild(row);

			formContainer.AddChild(new VerticalSpacer());

			// Save sits at the left and Cancel at the right, pushed apart by the horizontal
			// spacer.
			buttonBottomPanel.AddChild(saveButton);
			buttonBottomPanel.AddChild(new HorizontalSpacer());
			buttonBottomPanel.AddChild(cancelButton);
		}

		/// <summary>
		/// Only the exact code "US" shows the state dropdown; every other selection, including an
		/// empty one, shows the province text field.
		/// </summary>
		private void ToggleStateProvince(object sender, EventArgs e)
		{
			if (countryPulldown.SelectedValue == "US")
			{
				statePulldown.Visible = true;
				provinceField.Visible = false;
			}
			else
			{
				statePulldown.Visible = false;
				provinceField.Visible = true;
			}
		}

		/// <summary>
		/// Checks whichever state/province widget matches the country and reports into the shared
		/// message under column B. Example: country "US" with no state chosen (SelectedValue "")
		/// shows "Oops! Please select a state." and returns false. A non-US country with an empty
		/// province field shows the blank-field message instead.
		/// </summary>
		protected bool AdditionalValidation()
		{
			bool validationSuccess = true;

			if(countryPulldown.SelectedValue == "US")
			{
				if(statePulldown.SelectedValue == "")
				{
					validationSuccess = false;
					stateErrorMessage.Text = "Oops! Please select a state.";
					stateErrorMessage.Visible = true;
				}
			}
			else
			{
				if (provinceField.Text == "")
				{
					validationSuccess = false;
					stateErrorMessage.Text = "Oops! Field cannot be blank.";
					stateErrorMessage.Visible = true;
				}
			}

			return validationSuccess;
		}

		/// <summary>
		/// Writes nothing when AdditionalValidation fails. Otherwise it hides Save so it cannot be
		/// pressed again, shows "Saving...", copies every field into BillingAddress and then calls
		/// ChangeToPaymentInfo.
		/// </summary>
		protected override void DoSubmitForm()
		{
			if (AdditionalValidation())
			{
				saveButton.Visible = false;
				processingMessage.Text = "Saving...";

				parentCheckoutWindow.checkoutRequestData.BillingAddress.Recipient = fullnameField.Text;
				parentCheckoutWindow.checkoutRequestData.BillingAddress.AddressOne = addressOneField.Text;
				parentCheckoutWindow.checkoutRequestData.BillingAddress.AddressTwo = addressTwoField.Text;
				// State comes from the widget the country uses: with country "CA" and province
				// "Ontario", State becomes "Ontario" and CountryCode "CA"; with "US" it is the
				// dropdown's selected value.
				if (countryPulldown.SelectedValue == "US")
				{
					parentCheckoutWindow.checkoutRequestData.BillingAddress.State = statePulldown.SelectedValue;
				}
				else
				{
					parentCheckoutWindow.checkoutRequestData.BillingAddress.State = provinceField.Text;
				}
				parentCheckoutWindow.checkoutRequestData.BillingAddress.City = cityField.Text;
				parentCheckoutWindow.checkoutRequestData.BillingAddress.PostalCode = zipField.Text;
				parentCheckoutWindow.checkoutRequestData.BillingAddress.CountryCode = countryPulldown.SelectedValue;

				parentCheckoutWindow.ChangeToPaymentInfo();
			}
		}

		// Assign dropdown values and text
		private AnchoredDropDownList CreateDropdown(Dictionary<string, string> options, double maxHeight)
		{
			// maxHeight is passed straight through to the dropdown.
			AnchoredDropDownList dropdown = new AnchoredDropDownList("- Please Select -", Direction.Down, maxHeight);
			dropdown.Margin = new BorderDouble(0, 3);

			foreach (KeyValuePair<string, string> option in options)
			{
				// Items are added in the dictionary's enumeration order, each entry's Key then
				// Value passed to AddItem.
				dropdown.AddItem(option.Key, option.Value);
			}

			return dropdown;
		}
	}
}
