using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace NorvaVel.Reports.Core.Models
{
    /// <summary>
    /// Registration payload. Unlike RegisterInfo it also carries Password, contact fields,
    /// Developer and IsOffline.
    /// </summary>
    public class Register
    {
        public string CompanyID { get; set; }
        public string Key { get; set; }
        public string Password { get; set; }
        public string UniqueID { get; set; }
        public string Ver { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public int Developer { get; set; }
        public string Country { get; set; }
        public string Phone { get; set; }
        public bool IsOffline { get; set; }
    }

    /// <summary>
    /// Registration details without Password, phone, country or the offline flag.
    /// </summary>
    public class RegisterInfo
    {
        public string CompanyID { get; set; }
        public string Key { get; set; }
        public string UniqueID { get; set; }
        public string Ver { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
    }

    /// <summary>
    /// Both registered and unregistered states use this one model. The audit fields stay null until
    /// they are set.
    /// </summary>
    public class RegistrationViewModel
    {
        public int Id { get; set; }               // hidden, auto PK
        public bool IsRegistered { get; set; }
        public string data { get; set; }            //this is really nothing but a string with no rules, needed for case where IsRegistered is false. probably should be under that case.

        public int? CompanyId { get; set; }
        public string Key { get; set; }
        public string UniqueID { get; set; }
        public string Password { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public DateTime? CreatedOn { get; set; }              //No Display column
        public string CreatedBy { get; set; }                 //No Display column
        public DateTime? UpdatedOn { get; set; }              //No Display column
        public string UpdatedBy { get; set; }                 //No Display column
        public string ViewMessage { get; set; }  //No Display column
        public bool IsTenant { get; set; }
        public bool IsOffline { get; set; }    

        public string Exp { get; set; }             // Expliration License that is from the value of ViewBag.   
    }
    
}
