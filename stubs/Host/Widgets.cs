// Stand-in for the host application's own widgets (button factories, text fields, form
// validation, progress bar, spacers): plain toolkit widgets that render nothing.
using System;
using System.Text.RegularExpressions;
using ZenbeLio.Agg;
using ZenbeLio.Agg.Image;
using ZenbeLio.Agg.UI;

namespace ZenbeLio.MatterControl
{
	public class TextImageButtonFactory
	{
		public RGBA_Bytes normalTextColor;
		public RGBA_Bytes hoverTextColor;
		public RGBA_Bytes disabledTextColor;
		public RGBA_Bytes pressedTextColor;
		public RGBA_Bytes normalFillColor;
		public RGBA_Bytes normalBorderColor;
		public RGBA_Bytes hoverBorderColor;
		public double borderWidth;
		public double fontSize = 12;
		public double FixedHeight = 30;

		public Button Generate(string label, string normalImageName = null, string hoverImageName = null, string pressedImageName = null, string disabledImageName = null, bool centerText = false)
		{
			// The image names, text centring and the factory's colours, font size, border and
			// height are all ignored here. The button carries only the label, as its text and its
			// name. A real button factory builds drawn views for the normal, hover, pressed and
			// disabled states from these values.
			return new Button() { Text = label, Name = label };
		}
	}

	public class LinkButtonFactory
	{
		public RGBA_Bytes textColor;
		public double fontSize = 12;

		public Button Generate(string linkText)
		{
			// The link colour and font size are ignored. The link is a plain button whose text and
			// name are the link text, and nothing is drawn to look like a link.
			return new Button() { Text = linkText, Name = linkText };
		}
	}

	public class UpdateNotificationMark : GuiWidget
	{
		public UpdateNotificationMark()
			: base(12, 12)
		{
		}
	}

	public class ValidationStatus
	{
		public bool IsValid { get; set; } = true;

		public string ErrorMessage { get; set; } = "";
	}

	public class FormField
	{
		public delegate ValidationStatus ValidationHandler(string valueToValidate);

		public FormField(GuiWidget textEditWidget, TextWidget errorMessageWidget, ValidationHandler[] validationHandlers)
		{
			FieldEditWidget = textEditWidget;
			FieldErrorMessageWidget = errorMessageWidget;
			FieldValidationHandlers = validationHandlers;
		}

		public GuiWidget FieldEditWidget { get; set; }

		public TextWidget FieldErrorMessageWidget { get; set; }

		public ValidationHandler[] FieldValidationHandlers { get; set; }

		public bool Validate()
		{
			foreach (ValidationHandler validationHandler in FieldValidationHandlers)
			{
				ValidationStatus status = validationHandler(FieldEditWidget.Text);
				if (!status.IsValid)
				{
					FieldErrorMessageWidget.Text = status.ErrorMessage;
					FieldErrorMessageWidget.Visible = true;
					return false;
				}
			}
			return true;
		}
	}

	public interface IClickable
	{
		event EventHandler Click;
	}



	/// <summary>A renderer piece: it would show the image found at the URL; here it names the URL.</summary>
	public class ImageWidget_AsyncLoadOnDraw : ImageWidget
	{
		public ImageWidget_AsyncLoadOnDraw(ImageBuffer image, string uriToLoad)
			: base(image)
		{
			Text = "image " + uriToLoad;
		}

		/// <summary>
		/// The blender is ignored here, because this widget never loads, scales or draws its image.
		/// </summary>
		public void SetScalingBlender(IBlender blender)
		{
		}
	}
}

namespace ZenbeLio.MatterControl.CustomWidgets
{
	public class HorizontalSpacer : GuiWidget
	{
		public HorizontalSpacer()
			: base(HAnchor.ParentLeftRight)
		{
		}
	}

	public class VerticalSpacer : GuiWidget
	{
		public VerticalSpacer()
			: base(HAnchor.None, VAnchor.ParentBottomTop)
		{
		}
	}

	public class MHTextEditWidget : GuiWidget
	{
		public MHTextEditWidget(string text = "", double pixelWidth = 0, double pixelHeight = 0, double pointSize = 12, int tabIndex = 0, string messageWhenEmptyAndNotSelected = "")
		{
			// Width, height, point size and tab index are ignored here, whereas a real edit box
			// sizes itself, its font and its tab order from them. The empty-field hint is not
			// drawn. Instead it becomes the inner field's name, so commands can find the field by
			// that hint.
			ActualTextEditWidget = new TextEditWidget(text) { Name = messageWhenEmptyAndNotSelected };
			MessageWhenEmptyAndNotSelected = messageWhenEmptyAndNotSelected;
			AddChild(ActualTextEditWidget);
		}

		public TextEditWidget ActualTextEditWidget { get; private set; }

		public string MessageWhenEmptyAndNotSelected { get; private set; }

		public override string Text
		{
			get { return ActualTextEditWidget.Text; }
			set { ActualTextEditWidget.Text = value; }
		}
	}

	public class MHPasswordTextEditWidget : MHTextEditWidget
	{
		/// <summary>
		/// Text typed into this field is kept and shown in the clear. A real password field masks
		/// it on screen.
		/// </summary>
		public MHPasswordTextEditWidget(string text = "", double pixelWidth = 0, double pixelHeight = 0, double pointSize = 12, int tabIndex = 0, string messageWhenEmptyAndNotSelected = "")
			: base(text, pixelWidth, pixelHeight, pointSize, tabIndex, messageWhenEmptyAndNotSelected)
		{
		}
	}

	public class SolidProgressControl : GuiWidget
	{
		public SolidProgressControl(int width = 80, int height = 15)
			: base(width, height)
		{
		}

		/// <summary>
		/// The value is only stored here. No bar is drawn from it, unlike a real progress control,
		/// which fills in proportion to the percentage.
		/// </summary>
		public int PercentComplete { get; set; }
	}


	public class DisableableWidget : GuiWidget
	{
		public enum EnableLevel { Disabled, ConfigOnly, Enabled }

		public void SetEnableLevel(EnableLevel enabledLevel)
		{
			Enabled = enabledLevel == EnableLevel.Enabled;
		}
	}
}

namespace ZenbeLio.MatterControl.FieldValidation
{

	public class ValidationMethods
	{
		public ValidationStatus StringIsNotEmpty(string value)
		{
			return Check(!string.IsNullOrWhiteSpace(value), "Oops! Field cannot be left blank");
		}

		public ValidationStatus StringLooksLikeEmail(string value)
		{
			return Check(Regex.IsMatch(value ?? "", @"^[^@\s]+@[^@\s]+\.[^@\s]+$"), "Sorry, this does not look like a valid email address");
		}

		public ValidationStatus StringLooksLikePhoneNumber(string value)
		{
			return Check(Regex.IsMatch(value ?? "", @"^[0-9+()\-. ]{7,}$"), "Sorry, this does not look like a valid phone number");
		}

		private static ValidationStatus Check(bool isValid, string errorMessage)
		{
			return new ValidationStatus() { IsValid = isValid, ErrorMessage = isValid ? "" : errorMessage };
		}
	}

}
