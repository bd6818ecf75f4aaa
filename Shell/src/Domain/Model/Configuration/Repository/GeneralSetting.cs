/*
 * A named setting row: Name is the 2–60 character key, Type a required 2–20 character string, and
 * Value optional text of up to 200 characters.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Shell.Domain.Model.Configuration.Repository
{
    public class GeneralSetting
    {   
        [StringLength(60, MinimumLength = 2)]
        [Key]
        public string Name { get; set; }

        [StringLength(20, MinimumLength = 2)]
        [Required]
        public string Type { get; set; }

        [StringLength(200)]
        public string Value { get; set; }
    }
}
