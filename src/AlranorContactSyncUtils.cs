/*
 * Maps an AlranorContact record onto the ContactLong model, either by building a new one for a
 * user or by refreshing an existing one in place. Both paths split ClientName into prefix, first
 * and last name through ExtractNameParts. They turn the two street lines, three emails and four
 * phone fields into labelled list entries, and copy the raw address, attention and salutation
 * fields into the extension dictionary. Phone strings go through ParsePhoneNumber, which fills
 * area code, local number and extension when the string fits a ten-digit pattern and otherwise
 * keeps the raw text. The labels written on creation are the keys the update path later uses to
 * find, change or remove each entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using PELDEBEX.Utils.Common;
using PELDEBEX.ServerCluster.Client;
using PELDEBEX.ServerCluster.Entity;
using PELDEBEX.ServerCluster.Extension;
using PELDEBEX.ServerCluster.Object;
using PELDEBEX.ServerCluster.Property;

namespace PELDEBEX.ServerCluster.Sync.Alranor
{
    using Entity = PELDEBEX.ServerCluster.Object.Entity;

    /// <summary>
    /// Holds no fields, so every method works only on its arguments and the methods can be called
    /// in any order.
    /// </summary>
    public static class AlranorContactSyncUtils
    {
        /// <summary>
        /// Builds a new ContactLong owned by the given user from an Alranor record. An entry is
        /// added only when its source field is not blank, and the first entry added to each list
        /// becomes its default. The default therefore follows field order: Main before Secondary,
        /// ClientEmail before ClientEmail2, and Business Phone 1 before Business Phone 2, fax and
        /// residential.
        /// </summary>
        public static ContactLong AlranorContactToContact(AlranorContact alranorContact, Guid userId)
        {
            //Check for Valid values
            if (alranorContact == null)
            {
                throw new ArgumentNullException(nameof(alranorContact));
            }
            // Guid.Empty is rejected because userId becomes both the contact's OwnerId and the id
            // of the owning user Entity below.
            if (userId == Guid.Empty)
            {
                throw new ArgumentOutOfRangeException(nameof(userId), "Cannot be empty!");
            }

            //Extract the Prefix / FirstName / LastName from the Client Name of the Alranor Contact 
            string prefix, firstName, lastName;
            // Example: "Mr John Smith" gives prefix Mr, first name John and last name Smith;
            // ExtractNameParts describes the other splits.
            ExtractNameParts(alranorContact.ClientName, out prefix, out firstName, out lastName);

            //Create the contactLong to be returned 
            var contactLong = new ContactLong
            {
                Contact = new Contact()
                {
                    Prefix = prefix,
                    FirstName = firstName,
                    LastName = lastName,
                    OwnerId = userId,
                },
                OwnerEntity = new Entity(EntityType.User, userId),
                Extension = new ContactExtension(),
            };

            #region Post Address

            //First Post Address
            if (!string.IsNullOrWhiteSpace(alranorContact.ClientAdd2))
            {
                // The record holds one set of city, state and zip fields, so both addresses take
                // their City, Region and Zip from it and differ only in street line and label.
                var postAddress = new PostAddress()
                {
                    Label = "Main",
                    Street1 = alranorContact.ClientAdd2.Trim(),
                    IsDefault = contactLong.PostAddresses.Count == 0,
                };
                if (!string.IsNullOrWhiteSpace(alranorContact.ClientCityState))
                {
                    // City is the text before the first comma and Region the text between the
                    // first and second comma; anything after a second comma is dropped. Example:
                    // "Victoria, BC" gives City Victoria and Region BC, while "Victoria" leaves
                    // Region unset.
                    var cityStateSplit = alranorContact.ClientCityState.Split(',');
                    postAddress.City = cityStateSplit[0].Trim();
                    if (cityStateSplit.Length > 1)
                    {
                        postAddress.Region = cityStateSplit[1].Trim();
                    }
                }
                if (!string.IsNullOrWhiteSpace(alranorContact.ClientZipCode))
                {
                    postAddress.Zip = alranorContact.ClientZipCode.Trim();
                }
                contactLong.PostAddresses.Add(postAddress);
            }

            //Second Post Address
            if (!string.IsNullOrWhiteSpace(alranorContact.ClientAdd3))
            {
                // This entry is the default only when ClientAdd2 was blank, because only then is
                // Secondary the first address in the list.
                var postAddress = new PostAddress()
                {
                    Label = "Secondary",
                    Street1 = alranorContact.ClientAdd3.Trim(),
                    IsDefault = contactLong.PostAddresses.Count == 0,
                };
                if (!string.IsNullOrWhiteSpace(alranorContact.ClientCityState))
                {
                    var cityStateSplit = alranorContact.ClientCityState.Split(',');
                    postAddress.City = cityStateSplit[0].Trim();
                    if (cityStateSplit.Length > 1)
                    {
                        postAddress.Region = cityStateSplit[1].Trim();
                    }
                }
                if (!string.IsNullOrWhiteSpace(alranorContact.ClientZipCode))
                {
                    postAddress.Zip = alranorContact.ClientZipCode.Trim();
                }
                contactLong.PostAddresses.Add(postAddress);
            }

            #endregion

            #region Extension

            // The extension keeps the raw trimmed source values next to the parsed entries, and
            // AlranorContactCode stores the source record's Id. A null source field is stored as
            // null, and a whitespace-only one as an empty string.
            contactLong.Extension.Extensions["AlranorContactCode"] = alranorContact.Id;
            contactLong.Extension.Extensions["ClientAddress2"] = alranorContact.ClientAdd2?.Trim();
            contactLong.Extension.Extensions["ClientAddress3"] = alranorContact.ClientAdd3?.Trim();
            contactLong.Extension.Extensions["ClientCityState"] = alranorContact.ClientCityState?.Trim();
            contactLong.Extension.Extensions["ClientZipCode"] = alranorContact.ClientZipCode?.Trim();
            contactLong.Extension.Extensions["ClientAttention"] = alranorContact.ClientAttention;
            contactLong.Extension.Extensions["ClientSalutation"] = alranorContact.ClientSalutation;

            #endregion

            #region Email Addresses

            // A new list replaces whatever EmailAddresses held, so Count starts at zero and the
            // first non-blank email becomes the default.
            contactLong.EmailAddresses = new List<EmailAddress>();
            if (!string.IsNullOrWhiteSpace(alranorContact.ClientEmail))
            {
                var emailAddress = new EmailAddress()
                {
                    Label = "Default In Alranor",
                    Email = alranorContact.ClientEmail,
                    IsDefault = contactLong.EmailAddresses.Count == 0,
                };
                contactLong.EmailAddresses.Add(emailAddress);
            }
            if (!string.IsNullOrWhiteSpace(alranorContact.ClientEmail2))
            {
                var emailAddress = new EmailAddress()
                {
                    Label = "Second In Alranor",
                    Email = alranorContact.ClientEmail2,
                    IsDefault = contactLong.EmailAddresses.Count == 0,
                };
                contactLong.EmailAddresses.Add(emailAddress);
            }
            if (!string.IsNullOrWhiteSpace(alranorContact.ClientEmail3))
            {
                var emailAddress = new EmailAddress()
                {
                    Label = "Third In Alranor",
                    Email = alranorContact.ClientEmail3,
                    IsDefault = contactLong.EmailAddresses.Count == 0,
                };
                contactLong.EmailAddresses.Add(emailAddress);
            }

            #endregion

            #region Phone Numbers 

            // Each string is parsed before its label and default flag are set, because
            // ParsePhoneNumber returns an entry with neither. Example: a blank ClientBusPhone1 and
            // a ClientBusPhone2 of "250-415-5550" make Business Phone 2 the default, with AreaCode
            // 250.
            contactLong.PhoneNumbers = new List<PhoneNumber>();
            if (!string.IsNullOrWhiteSpace(alranorContact.ClientBusPhone1))
            {
                var phoneNumber = ParsePhoneNumber(alranorContact.ClientBusPhone1);
                phoneNumber.IsDefault = contactLong.PhoneNumbers.Count == 0;
                phoneNumber.Label = "Business Phone 1";
                contactLong.PhoneNumbers.Add(phoneNumber);
            }
            if (!string.IsNullOrWhiteSpace(alranorContact.ClientBusPhone2))
            {
                var phoneNumber = ParsePhoneNumber(alranorContact.ClientBusPhone2);
                phoneNumber.IsDefault = contactLong.PhoneNumbers.Count == 0;
                phoneNumber.Label = "Business Phone 2";
                contactLong.PhoneNumbers.Add(phoneNumber);
            }
            if (!string.IsNullOrWhiteSpace(alranorContact.ClientFax))
            {
                // Fax numbers go into the same PhoneNumbers list as the voice numbers, and only
                // the Business Fax label tells them apart.
                var phoneNumber = ParsePhoneNumber(alranorContact.ClientFax);
                phoneNumber.IsDefault = contactLong.PhoneNumbers.Count == 0;
                phoneNumber.Label = "Business Fax";
                contactLong.PhoneNumbers.Add(phoneNumber);
            }
            if (!string.IsNullOrWhiteSpace(alranorContact.ClientResPhone))
            {
                var phoneNumber = ParsePhoneNumber(alranorContact.ClientResPhone);
                phoneNumber.IsDefault = contactLong.PhoneNumbers.Count == 0;
                phoneNumber.Label = "Residential";
                contactLong.PhoneNumbers.Add(phoneNumber);
            }

            #endregion

            //Return the contact long
            return contactLong;
        }

        /// <summary>
        /// Splits a name on single spaces into prefix, first name and last name. The outputs start
        /// as no prefix, the whole name as first name and no last name, and they stay that way for
        /// a null, empty or one-word name. Without a recognised title, only an exact two-word name
        /// is split, so "John Paul Smith" stays whole in firstName. Split(' ') keeps empty tokens,
        /// so a double space raises the count: "John  Smith" gives three tokens and is left
        /// unsplit.
        /// </summary>
        private static void ExtractNameParts(string fullName, out string prefix, out string firstName, out string lastName)
        {
            prefix = null;
            firstName = fullName;
            lastName = null;
            if (!string.IsNullOrEmpty(fullName))
            {
                var nameSplit = fullName.Split(' ');
                if (nameSplit.Length > 1)
                {
                    var recognisedPrefix = false;

                    //Common Prefix 1
                    if(StringUtils.EqualsInvariant(nameSplit[0], "Mr") || StringUtils.EqualsInvariant(nameSplit[0], "mr."))
                    {
                        prefix = "Mr";
                        recognisedPrefix = true;
                    }

                    //Common Prefix 2
                    else if(StringUtils.EqualsInvariant(nameSplit[0], "Mrs") || StringUtils.EqualsInvariant(nameSplit[0], "mrs."))
                    {
                        prefix = "Mrs";
                        recognisedPrefix = true;
                    }

                    //Common Prefix 3
                    else if (StringUtils.EqualsInvariant(nameSplit[0], "Ms") || StringUtils.EqualsInvariant(nameSplit[0], "ms."))
                    {
                        prefix = "Ms";
                        recognisedPrefix = true;
                    }

                    // If prefix is not recognised
                    if(!recognisedPrefix && nameSplit.Length == 2)
                    {
                        firstName = nameSplit[0];
                        lastName = nameSplit[1];
                    }

                    // With a title, exactly three tokens give a first and a last name. Any other
                    // count puts every word after the title into firstName and leaves lastName
                    // null. Example: "Mrs Ann" gives firstName Ann, and "Mr John Paul Smith" gives
                    // firstName "John Paul Smith".
                    if (recognisedPrefix)
                    {
                        if(nameSplit.Length == 3)
                        {
                            firstName = nameSplit[1];
                            lastName = nameSplit[2];
                        }
                        else
                        {
                            var remainingAsList= nameSplit.Skip(1).ToList();
                            firstName = string.Join(" ", remainingAsList);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes the given ContactLong in place from the Alranor record and returns the same
        /// instance. Each labelled entry is created, updated or removed to match its source field,
        /// and entries under any other label are left alone. Ownership and the contact's other
        /// properties are not touched.
        /// </summary>
        public static ContactLong UpdateInfoFloContact(AlranorContact alranorContact, ContactLong contactLong)
        {
            //Check for Valid values
            if (alranorContact == null)
            {
                throw new ArgumentNullException(nameof(alranorContact));
            }
            if (contactLong == null)
            {
                throw new ArgumentNullException(nameof(contactLong));
            }

            //Extract the Prefix / FirstName / LastName from the Client Name of the Alranor Contact 
            string prefix, firstName, lastName;
            ExtractNameParts(alranorContact.ClientName, out prefix, out firstName, out lastName);
            // The name outputs are written even when they are null, so a one-word ClientName
            // clears an earlier Prefix and LastName.
            contactLong.Contact.Prefix = prefix;
            contactLong.Contact.FirstName = firstName;
            contactLong.Contact.LastName = lastName;

            #region Post Address

            //First Post Address
            if (!string.IsNullOrWhiteSpace(alranorContact.ClientAdd2))
            {
                // Entries are matched only by Label, so these label strings must stay identical to
                // the ones AlranorContactToContact writes. If they differ, each sync adds a
                // duplicate instead of updating the entry.
                var postAddress = contactLong.PostAddresses.FirstOrDefault(e => e.Label == "Main");
                if (postAddress != null)
                {
                    // On an existing entry only Street1 is replaced; its IsDefault flag and its
                    // other fields keep their earlier values.
                    postAddress.Street1 = alranorContact.ClientAdd2.Trim();
                }
                else
                {
                    postAddress = new PostAddress()
                    {
                        Label = "Main",
                        Street1 = alranorContact.ClientAdd2.Trim(),
                        IsDefault = contactLong.PostAddresses.Count == 0,
                    };
                    // A new Main entry becomes the default only if the list was empty; otherwise
                    // the repair step after both addresses decides.
                    contactLong.PostAddresses.Add(postAddress);
                }
                // City, Region and Zip are written only when the source has a value. A blank
                // ClientCityState or ClientZipCode therefore leaves the earlier values on the
                // entry, and a city with no comma leaves the earlier Region.
                if (!string.IsNullOrWhiteSpace(alranorContact.ClientCityState))
                {
                    var cityStateSplit = alranorContact.ClientCityState.Split(',');
                    postAddress.City = cityStateSplit[0].Trim();
                    if (cityStateSplit.Length > 1)
                    {
                        postAddress.Region = cityStateSplit[1].Trim();
                    }
                }
                if (!string.IsNullOrWhiteSpace(alranorContact.ClientZipCode))
                {
                    postAddress.Zip = alranorContact.ClientZipCode.Trim();
                }
            }
            else
            {
                // A blank source street line removes the Main entry. Only the first entry with
                // that label is removed, because FirstOrDefault picks one.
                var postAddress = contactLong.PostAddresses.FirstOrDefault(e => e.Label == "Main");
                if (postAddress != null)
                {
                    contactLong.PostAddresses.Remove(postAddress);
                }
            }

            //Second Post Address
            if (!string.IsNullOrWhiteSpace(alranorContact.ClientAdd3))
            {
                var postAddress = contactLong.PostAddresses.FirstOrDefault(e => e.Label == "Secondary");
                if (postAddress != null)
                {
                    postAddress.Street1 = alranorContact.ClientAdd3.Trim();
                }
                else
                {
                    postAddress = new PostAddress()
                    {
                        Label = "Secondary",
                        Street1 = alranorContact.ClientAdd3.Trim(),
                        IsDefault = contactLong.PostAddresses.Count == 0,
                    };
                    contactLong.PostAddresses.Add(postAddress);
                }
                if (!string.IsNullOrWhiteSpace(alranorContact.ClientCityState))
                {
                    var cityStateSplit = alranorContact.ClientCityState.Split(',');
                    postAddress.City = cityStateSplit[0].Trim();
                    if (cityStateSplit.Length > 1)
                    {
                        postAddress.Region = cityStateSplit[1].Trim();
                    }
                }
                if (!string.IsNullOrWhiteSpace(alranorContact.ClientZipCode))
                {
                    postAddress.Zip = alranorContact.ClientZipCode.Trim();
                }
            }
            else
            {
                var postAddress = contactLong.PostAddresses.FirstOrDefault(e => e.Label == "Secondary");
                if (postAddress != null)
                {
                    contactLong.PostAddresses.Remove(postAddress);
                }
            }

            //Ensure the first post address is the default post address 
            if (contactLong.PostAddresses.Count > 0)
            {
                // Removing the entry that held the default can leave none marked, so the first
                // remaining address is promoted. Example: Main was the default and ClientAdd2 is
                // now blank; Main is removed, and Secondary, now at index 0, becomes the default.
                // A default that still exists is never moved.
                if (contactLong.PostAddresses.All(e => !e.IsDefault))
                {
                    contactLong.PostAddresses[0].IsDefault = true;
                }
            }

            #endregion

            #region Extension

            // These keys are written the same way as on creation, so a source that is now blank
            // overwrites the old value with null or an empty string rather than removing the key.
            contactLong.Extension.Extensions["AlranorContactCode"] = alranorContact.Id;
            contactLong.Extension.Extensions["ClientAddress2"] = alranorContact.ClientAdd2?.Trim();
            contactLong.Extension.Extensions["ClientAddress3"] = alranorContact.ClientAdd3?.Trim();
            contactLong.Extension.Extensions["ClientCityState"] = alranorContact.ClientCityState?.Trim();
            contactLong.Extension.Extensions["ClientZipCode"] = alranorContact.ClientZipCode?.Trim();
            contactLong.Extension.Extensions["ClientAttention"] = alranorContact.ClientAttention;
            contactLong.Extension.Extensions["ClientSalutation"] = alranorContact.ClientSalutation;

            #endregion

            #region Email Addresses

            if (!string.IsNullOrWhiteSpace(alranorContact.ClientEmail))
            {
                // As with addresses, matching is by Label only, so an email stored under any other
                // label is never changed or removed by this method.
                var emailAddress = contactLong.EmailAddresses.FirstOrDefault(e => e.Label == "Default In Alranor");
                if (emailAddress != null)
                {
                    emailAddress.Email = alranorContact.ClientEmail.Trim();
                }
                else
                {
                    emailAddress = new EmailAddress()
                    {
                        Label = "Default In Alranor",
                        Email = alranorContact.ClientEmail.Trim(),
                        IsDefault = contactLong.EmailAddresses.Count == 0,
                    };
                    contactLong.EmailAddresses.Add(emailAddress);
                }

            }
            else
            {
                var emailAddress = contactLong.EmailAddresses.FirstOrDefault(e => e.Label == "Default In Alranor");
                if (emailAddress != null)
                {
                    // Removing the entry that was the default leaves the list without one until
                    // the check after ClientEmail3 promotes the first remaining email.
                    contactLong.EmailAddresses.Remove(emailAddress);
                }
            }

            if (!string.IsNullOrWhiteSpace(alranorContact.ClientEmail2))
            {
                var emailAddress = contactLong.EmailAddresses.FirstOrDefault(e => e.Label == "Second In Alranor");
                if (emailAddress != null)
                {
                    emailAddress.Email = alranorContact.ClientEmail2.Trim();
                }
                else
                {
                    emailAddress = new EmailAddress()
                    {
                        Label = "Second In Alranor",
                        Email = alranorContact.ClientEmail2.Trim(),
                        IsDefault = contactLong.EmailAddresses.Count == 0,
                    };
                    contactLong.EmailAddresses.Add(emailAddress);
                }
            }
            else
            {
                var emailAddress = contactLong.EmailAddresses.FirstOrDefault(e => e.Label == "Second In Alranor");
                if (emailAddress != null)
                {
                    contactLong.EmailAddresses.Remove(emailAddress);
                }
            }

            if (!string.IsNullOrWhiteSpace(alranorContact.ClientEmail3))
            {
                var emailAddress = contactLong.EmailAddresses.FirstOrDefault(e => e.Label == "Third In Alranor");
                if (emailAddress != null)
                {
                    emailAddress.Email = alranorContact.ClientEmail3.Trim();
                }
                else
                {
                    emailAddress = new EmailAddress()
                    {
                        Label = "Third In Alranor",
                        Email = alranorContact.ClientEmail3.Trim(),
                        IsDefault = contactLong.EmailAddresses.Count == 0,
                    };
                    contactLong.EmailAddresses.Add(emailAddress);
                }
            }
            else
            {
                var emailAddress = contactLong.EmailAddresses.FirstOrDefault(e => e.Label == "Third In Alranor");
                if (emailAddress != null)
                {
                    contactLong.EmailAddresses.Remove(emailAddress);
                }
            }

            // Emails get the same default repair as addresses: if the removals above left no email
            // marked as default, the first one in the list is promoted.
            if (contactLong.EmailAddresses.Count > 0)
            {
                if (contactLong.EmailAddresses.All(e => !e.IsDefault))
                {
                    contactLong.EmailAddresses[0].IsDefault = true;
                }
            }

            #endregion

            #region Phone Numbers 

            if (!string.IsNullOrWhiteSpace(alranorContact.ClientBusPhone1))
            {
                var phoneNumber = contactLong.PhoneNumbers.FirstOrDefault(e => e.Label == "Business Phone 1");
                if (phoneNumber != null)
                {
                    // A fresh parse supplies the new number parts, and these are copied onto the
                    // existing entry so that its Label and IsDefault stay as they were.
                    // CountryCode is copied as well, although ParsePhoneNumber itself never sets
                    // it.
                    var phoneNumberUpdate = ParsePhoneNumber(alranorContact.ClientBusPhone1);
                    phoneNumber.CountryCode = phoneNumberUpdate.CountryCode;
                    phoneNumber.AreaCode = phoneNumberUpdate.AreaCode;
                    phoneNumber.LocalNumber = phoneNumberUpdate.LocalNumber;
                    phoneNumber.Extension = phoneNumberUpdate.Extension;
                }
                else
                {
                    phoneNumber = ParsePhoneNumber(alranorContact.ClientBusPhone1);
                    phoneNumber.IsDefault = contactLong.PhoneNumbers.Count == 0;
                    phoneNumber.Label = "Business Phone 1";
                    contactLong.PhoneNumbers.Add(phoneNumber);
                }

            }
            else
            {
                var phoneNumber = contactLong.PhoneNumbers.FirstOrDefault(e => e.Label == "Business Phone 1");
                if (phoneNumber != null)
                {
                    // Removing a labelled phone here can remove the default entry; the check after
                    // the residential phone restores one.
                    contactLong.PhoneNumbers.Remove(phoneNumber);
                }
            }

            if (!string.IsNullOrWhiteSpace(alranorContact.ClientBusPhone2))
            {
                var phoneNumber = contactLong.PhoneNumbers.FirstOrDefault(e => e.Label == "Business Phone 2");
                if (phoneNumber != null)
                {
                    var phoneNumberUpdate = ParsePhoneNumber(alranorContact.ClientBusPhone2);
                    phoneNumber.CountryCode = phoneNumberUpdate.CountryCode;
                    phoneNumber.AreaCode = phoneNumberUpdate.AreaCode;
                    phoneNumber.LocalNumber = phoneNumberUpdate.LocalNumber;
                    phoneNumber.Extension = phoneNumberUpdate.Extension;
                }
                else
                {
                    phoneNumber = ParsePhoneNumber(alranorContact.ClientBusPhone2);
                    phoneNumber.IsDefault = contactLong.PhoneNumbers.Count == 0;
                    phoneNumber.Label = "Business Phone 2";
                    contactLong.PhoneNumbers.Add(phoneNumber);
                }
            }
            else
            {
                var phoneNumber = contactLong.PhoneNumbers.FirstOrDefault(e => e.Label == "Business Phone 2");
                if (phoneNumber != null)
                {
                    contactLong.PhoneNumbers.Remove(phoneNumber);
                }
            }

            if (!string.IsNullOrWhiteSpace(alranorContact.ClientFax))
            {
                var phoneNumber = contactLong.PhoneNumbers.FirstOrDefault(e => e.Label == "Business Fax");
                if (phoneNumber != null)
                {
                    var phoneNumberUpdate = ParsePhoneNumber(alranorContact.ClientFax);
                    phoneNumber.CountryCode = phoneNumberUpdate.CountryCode;
                    phoneNumber.AreaCode = phoneNumberUpdate.AreaCode;
                    phoneNumber.LocalNumber = phoneNumberUpdate.LocalNumber;
                    phoneNumber.Extension = phoneNumberUpdate.Extension;
                }
                else
                {
                    phoneNumber = ParsePhoneNumber(alranorContact.ClientFax);
                    phoneNumber.IsDefault = contactLong.PhoneNumbers.Count == 0;
                    phoneNumber.Label = "Business Fax";
                    contactLong.PhoneNumbers.Add(phoneNumber);
                }
            }
            else
            {
                var phoneNumber = contactLong.PhoneNumbers.FirstOrDefault(e => e.Label == "Business Fax");
                if (phoneNumber != null)
                {
                    contactLong.PhoneNumbers.Remove(phoneNumber);
                }
            }

            if (!string.IsNullOrWhiteSpace(alranorContact.ClientResPhone))
            {
                var phoneNumber = contactLong.PhoneNumbers.FirstOrDefault(e => e.Label == "Residential");
                if (phoneNumber != null)
                {
                    var phoneNumberUpdate = ParsePhoneNumber(alranorContact.ClientResPhone);
                    phoneNumber.CountryCode = phoneNumberUpdate.CountryCode;
                    phoneNumber.AreaCode = phoneNumberUpdate.AreaCode;
                    phoneNumber.LocalNumber = phoneNumberUpdate.LocalNumber;
                    phoneNumber.Extension = phoneNumberUpdate.Extension;
                }
                else
                {
                    phoneNumber = ParsePhoneNumber(alranorContact.ClientResPhone);
                    phoneNumber.IsDefault = contactLong.PhoneNumbers.Count == 0;
                    phoneNumber.Label = "Residential";
                    contactLong.PhoneNumbers.Add(phoneNumber);
                }

            }
            else
            {
                var phoneNumber = contactLong.PhoneNumbers.FirstOrDefault(e => e.Label == "Residential");
                if (phoneNumber != null)
                {
                    contactLong.PhoneNumbers.Remove(phoneNumber);
                }
            }

            // Example: if Business Phone 1 was the default and is now blank, it is removed above,
            // and whichever phone now sits first in the list becomes the default.
            if (contactLong.PhoneNumbers.Count > 0)
            {
                if (contactLong.PhoneNumbers.All(e => !e.IsDefault))
                {
                    contactLong.PhoneNumbers[0].IsDefault = true;
                }
            }

            #endregion

            //Return the contact long
            return contactLong;
        }

        /// <summary>
        /// Turns a phone string into a PhoneNumber whose LocalNumber starts as the raw text, so a
        /// string that fails every check below still comes back usable. The patterns are tried in
        /// order and the first match wins; only ten digits, with optional parentheses around the
        /// area code and an optional dot or hyphen between groups, get split. A null argument
        /// throws inside the character check; the callers in this class pass only non-blank
        /// strings.
        /// </summary>
        public static PhoneNumber ParsePhoneNumber(string fullPhoneNumber)
        {
            var phoneNumber = new PhoneNumber() { LocalNumber = fullPhoneNumber };

            // Examples that stop here: "+1 250 415 5550" because of the plus sign, and
            // "250-415-5550 ext 4" because of the letters e and t.
            if (ContainsNonPhoneCharacter(fullPhoneNumber))
            {
                // Skip parsing phone numbers that contain special characters.
                return phoneNumber;
            }

            // Input has already passed the character check, so only digits, parentheses, hyphens,
            // dots, spaces and lowercase x reach these patterns. The extension pattern is tried before
            // the anchored plain pattern because that one ends in $ and would reject any trailing
            // extension. The extension patterns are not anchored at the end, so anything after the
            // extension digits is ignored. Example: "(250)415-5550x4" gives AreaCode 250,
            // LocalNumber 4155550 and Extension 4.
            var phoneOnly = Regex.Match(fullPhoneNumber, @"^\(?(\d{3})\)?[.-]?(\d{3})[.-]?(\d{4})x(\d+)");
            if (phoneOnly.Success)
            {
                // The string is something like 250-415-5550x4 or (250)415-5550x4 or 250.415.5550x4
                phoneNumber.AreaCode = phoneOnly.Groups[1].Value;
                // LocalNumber joins the exchange and line groups with no separator, so
                // "250.415.5550x12" stores 4155550 with Extension 12.
                phoneNumber.LocalNumber = phoneOnly.Groups[2].Value + phoneOnly.Groups[3].Value;
                phoneNumber.Extension = phoneOnly.Groups[4].Value;
                return phoneNumber;
            }

            // Exactly one space must follow the separator before the extension digits. Example:
            // "250-415-5550x 4" gives Extension 4, but "250-415-5550 x 4" fails here and in the
            // later patterns because its space comes before the x.
            phoneOnly = Regex.Match(fullPhoneNumber, @"^\(?(\d{3})\)?[.-]?(\d{3})[.-]?(\d{4})[Ex/] (\d+)");
            if (phoneOnly.Success)
            {
                // The string is something like 250-415-5550e4 or (250)415-5550E4 or 250.415.5550x 4
                phoneNumber.AreaCode = phoneOnly.Groups[1].Value;
                phoneNumber.LocalNumber = phoneOnly.Groups[2].Value + phoneOnly.Groups[3].Value;
                phoneNumber.Extension = phoneOnly.Groups[4].Value;
                return phoneNumber;
            }

            // The $ anchor makes any trailing text, even one space, fail this pattern, so
            // "2504155550 " comes back raw. Each separator and parenthesis is optional on its own,
            // so a mixed form such as "250-4155550" still matches and gives AreaCode 250.
            phoneOnly = Regex.Match(fullPhoneNumber, @"^\(?(\d{3})\)?[.-]?(\d{3})[.-]?(\d{4})$");
            if (phoneOnly.Success)
            {
                // The string is something like 250-415-5550 or (250)415-5550 or 250.415.5550 OR 2504155550
                phoneNumber.AreaCode = phoneOnly.Groups[1].Value;
                phoneNumber.LocalNumber = phoneOnly.Groups[2].Value + phoneOnly.Groups[3].Value;
                return phoneNumber;
            }

            phoneOnly = Regex.Match(fullPhoneNumber, @"^\(?(\d{3})\)?[.-]?(\d{3})[.-]?(\d{4})x/(\d+)");
            if (phoneOnly.Success)
            {
                // The string is something like 250-415-5550x/4 or (250)415-5550E/4 or 250.415.5550x/4
                phoneNumber.AreaCode = phoneOnly.Groups[1].Value;
                phoneNumber.LocalNumber = phoneOnly.Groups[2].Value + phoneOnly.Groups[3].Value;
                return phoneNumber;
            }

            // Reached when no pattern fits, as with the seven-digit "415-5550" or "1-250-415-5550"
            // with a leading country digit, or with "(250) 415-5550", whose space after the
            // parenthesis no pattern allows. LocalNumber keeps the raw string, and AreaCode and
            // Extension stay unset.
            return phoneNumber;
        }

        /// <summary>
        /// Only digits, '(', ')', '-', '.', ' ' and lowercase 'x' count as phone characters. Any
        /// other character, including 'E' and '/', sends the raw string back unparsed.
        /// </summary>
        private static bool ContainsNonPhoneCharacter(string s) => s.Any(c => !(char.IsDigit(c) || (c == '(') || (c == ')') || (c == '-') || (c == '.') || (c == ' ') || (c == 'x')));
    }
}
