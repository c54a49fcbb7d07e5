/*
 * Holds the test server's shared configuration, its single test user, the boot records it receives
 * and its network listener, and answers the conversation's callbacks. AuthenticateUser returns the
 * same User object each time unless an override refuses it, so balance changes persist across
 * sessions. Vend approval and balance deduction both price items through GetItemCost, which always
 * returns the configured VendPrice.
 */
using System;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Collections.Generic;

namespace VendconnectTestApp
{
    public class VendconnectTestServer
    {
        public VendconnectServerConversation currentConversation { get; set; }

        public bool ListeningActive { get; private set; }

        public List<BootRecord> bootRecords;
        public User testUser;

        public Settings settings;
        public Logging log;
        public VcServerNetworking networking = null;


        public VendconnectTestServer(int portNumber, Settings settings, User testUser, Logging log )
        {
            this.settings = settings;
            networking = new VcServerNetworking(portNumber, this);
            bootRecords = new List<BootRecord>();
            this.testUser = testUser;
            this.log = log;
        }

        public void RegisterConversation(VendconnectServerConversation conv)
        {
            // Overwrites any earlier conversation.
            currentConversation = conv;
        }

        public void ProcessBootRecord(PacketFromReader bootRecordPacket)
        {
            if (bootRecordPacket._command != CommandsFromReader.BootRecord)
            {
                throw new ArgumentException("Invalid command passed to boot record processor", "bootRecordPacket");
            }
            BootRecord newRecord = Parser.ParseBootRecord(bootRecordPacket);
                
            bootRecords.Add(newRecord);     
        }


        public User AuthenticateUser()
        {
            if (settings.DenyNextAuthenticationOverride)
            {
                // Refusal is signalled by this exception, which IdentityRecieved catches.
                throw new InvalidCredentialException();
            }

            return testUser;
        }




        public bool ApproveVend(User user, string machineID, int selection, int selectionPrice)
        {
            // Overrides are checked first, and allow beats deny when both are set. Otherwise, with
            // a balance of 100 and a VendPrice of 150 the vend is unaffordable, so the result is
            // AllowNegativeVend.
            if (settings.AllowNextVendOverride) return true;
            if (settings.DenyNextVendOverride) return false;

            if (user.Balance >= GetItemCost(machineID, selection, selectionPrice)) // If the user can afford the vend do it
            {
                return true;
            }
            else
            {
                return settings.AllowNegativeVend; //Otherwise deny the vend unless negative balances are allowed
            }
            
        }
       

        public void Start()
        {
            ListeningActive = true;
            networking.StartListening();
        }

        public void Stop()
        {
            ListeningActive = false;
            networking.StopListening();
        }

        public int UpdateUserBalance(User user, string machineID, int selection, int selectionPrice)
        {
            // The deduction has no floor, so the balance goes negative when an unaffordable vend
            // was approved.
            user.Balance -= GetItemCost(machineID, selection, selectionPrice);
            return user.Balance;
        }

        public int GetItemCost(string readerID, int selection, int selectionPrice)
        {
            
            // All three arguments are ignored, so every selection costs settings.VendPrice.
            return settings.VendPrice;
            
        }
    }


}
