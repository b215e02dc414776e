namespace Server.Web
{
	public partial class OrderConfirmation
	{
		protected System.Web.UI.WebControls.HyperLink HyperLink1;
		protected System.Web.UI.WebControls.Label Label6;
		protected System.Web.UI.WebControls.Panel Panel_PaymentMethod;
		protected System.Web.UI.WebControls.Label Label7;
		protected System.Web.UI.WebControls.Label Label8;
		protected System.Web.UI.WebControls.Label Label9;
		protected System.Web.UI.WebControls.Label Label_AdditionalPages;
		protected System.Web.UI.WebControls.Label Label_UpTo20;
		protected System.Web.UI.WebControls.Label Label_ClothBoundAlbum;
		protected System.Web.UI.WebControls.Label Label_QuantityColumn;
		protected System.Web.UI.WebControls.Label Label_ItemTotalColumn;
		protected System.Web.UI.WebControls.Label Label_CartItemsColumn;
		protected System.Web.UI.WebControls.Panel Panel_ThankYou;
		protected System.Web.UI.WebControls.Literal orderRevenue;
		protected System.Web.UI.WebControls.Literal isFirstOrderForCustomer;
		protected System.Web.UI.HtmlControls.HtmlGenericControl Body;
		protected System.Web.UI.WebControls.Label Label_TrackingNumber;
		protected System.Web.UI.WebControls.Panel Panel_BillToValue;
		protected System.Web.UI.WebControls.Panel Panel_CCInfo;
		protected System.Web.UI.WebControls.Label Label_Recipients;
		protected System.Web.UI.WebControls.Label Label_TotalSub;
		protected System.Web.UI.WebControls.Label Label_TotalShipping;
		protected System.Web.UI.WebControls.Label Label_CouponDiscount;
		protected System.Web.UI.WebControls.Label Label_Tax;
		protected System.Web.UI.WebControls.Label Label_TotalTax;
		protected System.Web.UI.WebControls.Label Label_Giftcards;
		protected System.Web.UI.WebControls.Label Label_TotalOrder;
	}
}
