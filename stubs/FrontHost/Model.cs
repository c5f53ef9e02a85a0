// Stand-in front: the terminal's in-memory data, read from front.json, as the plug-in API shows it.
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace FrontHost
{
    internal class FrontData
    {
        public Guid TerminalId { get; set; }
        public List<Employee> Employees { get; set; }
        public List<string> Categories { get; set; }
        public List<Product> Products { get; set; }
        public List<PaymentType> PaymentTypes { get; set; }
    }

    internal class Employee : IUser, ICredentials
    {
        public string Name { get; set; }
        public string Pin { get; set; }
    }

    internal record Terminal(Guid Id) : ITerminal;

    internal record ProductCategory(string Name) : IProductCategory;

    internal class Product : IProduct
    {
        public string Name { get; set; }
        [JsonPropertyName("category")]
        public string CategoryName { get; set; }
        public decimal Price { get; set; }
        [JsonIgnore]
        public IProductCategory Category => CategoryName == null ? null : new ProductCategory(CategoryName);
    }

    internal class PaymentType : IPaymentType
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public string PaymentSystemKey { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsHidden { get; set; }
        public bool PrintCheque { get; set; }
        public bool IsCombinable { get; set; }
        public bool FiscalizeAsDiscount { get; set; }
    }

    internal class Order : IOrder
    {
        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; init; }
        public Guid LastChangedTerminalId { get; init; }
        public bool Closed { get; set; }
        public List<IOrderItem> ItemList { get; } = new();
        public List<IPaymentItem> PaymentList { get; } = new();
        public IReadOnlyList<IOrderItem> Items => ItemList;
        public IReadOnlyList<IPaymentItem> Payments => PaymentList;
    }

    internal class OrderProductItem : IOrderProductItem
    {
        public Product Dish { get; init; }
        public bool Deleted { get; set; }
        public IProduct Product => Dish;
        /// <summary>
        /// ResultSum is just the product's price. The amounts, modifiers and discounts the front
        /// would count into an item's sum do not exist in this stub.
        /// </summary>
        public decimal ResultSum => Dish.Price;
    }

    internal class PaymentItem : IPaymentItem
    {
        public IPaymentType Type { get; init; }
        public decimal Sum { get; set; }
        public PaymentStatus Status { get; set; }
        /// <summary>
        /// IsPrepay is fixed at false, so no payment counts as a prepay in this stub, unlike in the
        /// front.
        /// </summary>
        public bool IsPrepay => false;
    }
}
