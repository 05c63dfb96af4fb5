/*
 * Stores and looks up WhatsApp message state in MySQL through Dapper, for two kinds of rows: PTW
 * conversations and user registration consents. Every method follows the same pattern: it opens
 * the connection through the base class, runs one parameterised statement, and closes the
 * connection in a finally block. Every query matches only rows whose status is
 * RecordStatus.Active. The message SIDs written by CreateConversation and
 * UpdateUserConsentWithConversationId are what the two SID lookups later match on. The two update
 * methods then record the user's reply against those rows.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System;

namespace IncidentReporter.DAL.Repositories
{
    public sealed class WhatsAppRepo : BaseRepo
    {
        public WhatsAppRepo(MySqlConnection conn) : base(conn) { }

        public WhatsAppRepo(string connectionString) : base(connectionString) { }

        public int CreateConversation(Conversation conversation)
        {
            // The flag keeps the result of OpenConnection so the finally block can pass it to
            // CloseConnection. If an exception is thrown before opening, false is passed.
            bool opened = false;
            try
            {
                // The INSERT and SELECT LAST_INSERT_ID() run as one command on the same
                // connection, so the id returned belongs to this insert. Dapper fills the @
                // parameters from the Conversation properties with matching names.
                string sql = @"INSERT INTO conversations(user_involved_id, message_sid, ptw_id, message_text, sent_time, message_status, status)
                                 VALUES (@UserInvolvedId, @MessageSid, @PtwId, @MessageText, @SentTime, @MessageStatus, @Status);
                                 SELECT LAST_INSERT_ID();";

                opened = OpenConnection();

                // QuerySingle expects exactly one row. That row is the generated id, which the
                // method returns.
                return _conn.QuerySingle<int>(sql, conversation);
            }
            finally { CloseConnection(opened); }
        }

        /// <summary>
        /// Returns the number of rows updated. A result of 0 means this user and PTW have no active
        /// conversation still in the Pending message status.
        /// </summary>
        public int UpdateMessageStatus(ConversationResponse conversationResponse)
        {
            bool opened = false;
            try
            {
                // The message_status = @Pending condition means only an unanswered conversation
                // takes a reply. Once the status is set to anything other than Pending, a later
                // response for the same user and PTW matches no row.
                string sql = @"UPDATE conversations
                                 SET user_response = @UserResponse, message_status = @MessageStatus, response_time = @ResponseTime
                                 WHERE user_involved_id = @UserInvolvedId 
                                 AND ptw_id = @PtwId 
                                 AND message_status = @Pending
                                 AND status = @Status;";

                opened = OpenConnection();

                var parameters = new
                {
                    conversationResponse.UserResponse,
                    conversationResponse.MessageStatus,
                    conversationResponse.ResponseTime,
                    conversationResponse.UserInvolvedId,
                    conversationResponse.PtwId,
                    Pending = WhatsAppMessageStatus.Pending,
                    Status = (int)RecordStatus.Active
                };

                return _conn.Execute(sql, parameters);
            }
            finally { CloseConnection(opened); }
        }

        /// <summary>
        /// Returns the number of rows updated, which is 0 if the user has no active consent record
        /// in that organisation.
        /// </summary>
        public int UpdateUserRegistrationConsentRecord(int userId, int orgId, UserConsentStatus response)
        {
            bool opened = false;
            try
            {
                string sql = @"UPDATE user_registration_consents
                                 SET consent_status = @ConsentStatus, 
                                     consented_on = @ConsentDate, 
                                     modified_on = @ConsentDate,
                                     modified_by = @UserId
                                 WHERE user_id = @UserId 
                                 AND org_Id = @OrgId 
                                 AND status = @Status;";

                opened = OpenConnection();

                // ConsentDate is read once, so consented_on and modified_on get the same UTC
                // timestamp. The consenting user is also recorded as modified_by.
                var parameters = new
                {
                    UserId = userId,
                    OrgId = orgId,
                    ConsentDate = DateTime.UtcNow,
                    ConsentStatus = (int)response,
                    Status = (int)RecordStatus.Active
                };


                return _conn.Execute(sql, parameters);
            }
            finally { CloseConnection(opened); }
        }


        /// <summary>
        /// Links the consent record to the WhatsApp message sent about it, so that
        /// GetUserConsentByMessageSid can find the record from the reply's SID.
        /// </summary>
        public int UpdateUserConsentWithConversationId(string userId, string orgId, Conversation conversation)
        {
            bool opened = false;
            try
            {
                string sql = @"UPDATE user_registration_consents
                                 SET message_sid = @MessageSid,
                                     message_text = @MessageText
                                 WHERE user_id = @UserId 
                                 AND org_Id = @OrgId 
                                 AND status = @Status;";

                opened = OpenConnection();

                // The ids arrive as strings and are converted here, after the connection has been
                // opened. A null string converts to 0, so no row matches. A non-numeric string
                // throws a FormatException, and the finally block still runs CloseConnection.
                var parameters = new
                {
                    UserId = Convert.ToInt32(userId),
                    OrgId = Convert.ToInt32(orgId),
                    conversation.MessageSid,
                    conversation.MessageText,
                    Status = (int)RecordStatus.Active
                };

                return _conn.Execute(sql, parameters);
            }
            finally { CloseConnection(opened); }
        }

        /// <summary>
        /// The PTW consent conversation that a WhatsApp message (by its message SID) started, or null; replies are
        /// matched to it through that SID.
        /// </summary>
        public Conversation GetConversationByMessageSid(string messageSid)
        {
            bool opened = false;
            try
            {
                // The columns are aliased to the Conversation property names for Dapper's mapping.
                // user_response and response_time are not selected, so those properties keep their
                // defaults on the returned object.
                string sql = @"SELECT id AS Id, message_sid AS MessageSid, user_involved_id AS UserInvolvedId, ptw_id AS PtwId,
                                      message_text AS MessageText, sent_time AS SentTime, message_status AS MessageStatus, status AS Status
                                 FROM conversations
                                 WHERE message_sid = @MessageSid AND status = @Status
                                 LIMIT 1;";

                opened = OpenConnection();
                // QueryFirstOrDefault returns null when no active row has this SID.
                return _conn.QueryFirstOrDefault<Conversation>(sql, new { MessageSid = messageSid, Status = (int)RecordStatus.Active });
            }
            finally { CloseConnection(opened); }
        }

        /// <summary>
        /// The registration consent record that a WhatsApp message (by its message SID) asked about, or null.
        /// </summary>
        public UserConsentDBO GetUserConsentByMessageSid(string messageSid)
        {
            bool opened = false;
            try
            {
                // consent_status is read back as the integer value that
                // UpdateUserRegistrationConsentRecord stored from the UserConsentStatus enum.
                string sql = @"SELECT id AS Id, user_id AS UserId, org_id AS OrgId, consent_status AS ConsentStatus, message_sid AS MessageSID
                                 FROM user_registration_consents
                                 WHERE message_sid = @MessageSid AND status = @Status
                                 LIMIT 1;";

                opened = OpenConnection();
                return _conn.QueryFirstOrDefault<UserConsentDBO>(sql, new { MessageSid = messageSid, Status = (int)RecordStatus.Active });
            }
            finally { CloseConnection(opened); }
        }
    }
}
