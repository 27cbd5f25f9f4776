using Velvarel.Control.Client.Model;

namespace Velvarel.Node.Application
{
	/// <summary>
	/// A customer to pick; without a customer it stands for a new one (or the service provider) to be filled in.
	/// </summary>
	public class CustomerViewModel : ModelObjectViewModel
	{
		public CustomerViewModel(Customer customer)
			: base(customer)
		{
			// A null customer becomes an empty Customer, so the getters never dereference null;
			// base still receives the null.
			Customer = customer ?? new Customer();
			// Set once, so later changes to Name do not change DisplayName or ToString.
			DisplayName = Customer.Name;
		}

		public Customer Customer { get; private set; }

		public override string Name
		{
			get { return Customer.Name; }
			set { Customer.Name = value; OnPropertyChanged(NamePropertyName); }
		}

		public override string Description
		{
			get { return Customer.Description; }
			set { Customer.Description = value; OnPropertyChanged(DescriptionPropertyName); }
		}

		public override string ContactEmail
		{
			get { return Customer.ContactEmail; }
			set { Customer.ContactEmail = value; OnPropertyChanged(ContactEmailPropertyName); }
		}

		public override string ToString()
		{
			return DisplayName;
		}
	}
}
