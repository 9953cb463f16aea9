/*
 * Fixed in-memory rows: a nested row type and a read-only list of five orders, built once when the
 * type loads.
 */
using System;
using System.Collections.Generic;

namespace NorvaVel.Reports.Web.Models
{
    /// <summary>
    /// Rows of the Reports/Expressions playground; the grid keys them by ID.
    /// </summary>
    public static class SampleData
    {
        /// <summary>
        /// A flat row that mixes order and customer fields. No line total is stored, so an
        /// expression must derive it, e.g. Quantity * UnitPrice = 12 × 19.50 = 234.00 for ID 1.
        /// </summary>
        public class OrderWithCustomerInfo
        {
            public int ID { get; set; }
            public DateTime OrderDate { get; set; }
            public string CustomerName { get; set; }
            public string City { get; set; }
            public int Quantity { get; set; }
            public decimal UnitPrice { get; set; }
        }

        /// <summary>
        /// IReadOnlyList offers no add, remove or set, and the IDs 1–5 are unique as the grid key
        /// needs. The row objects still have setters and are shared statically, so a change to one
        /// is seen by every later reader.
        /// </summary>
        public static readonly IReadOnlyList<OrderWithCustomerInfo> OrdersWithCustomerInfo = new[]
        {
            new OrderWithCustomerInfo { ID = 1, OrderDate = new DateTime(2024, 1, 8), CustomerName = "Northwind Clinic", City = "Boston", Quantity = 12, UnitPrice = 19.50m },
            new OrderWithCustomerInfo { ID = 2, OrderDate = new DateTime(2024, 1, 15), CustomerName = "Lakeside Health", City = "Chicago", Quantity = 3, UnitPrice = 240.00m },
            new OrderWithCustomerInfo { ID = 3, OrderDate = new DateTime(2024, 2, 2), CustomerName = "Northwind Clinic", City = "Boston", Quantity = 40, UnitPrice = 4.25m },
            new OrderWithCustomerInfo { ID = 4, OrderDate = new DateTime(2024, 2, 20), CustomerName = "Harbor Care", City = "Seattle", Quantity = 7, UnitPrice = 61.00m },
            new OrderWithCustomerInfo { ID = 5, OrderDate = new DateTime(2024, 3, 11), CustomerName = "Lakeside Health", City = "Chicago", Quantity = 18, UnitPrice = 12.75m }
        };
    }
}
