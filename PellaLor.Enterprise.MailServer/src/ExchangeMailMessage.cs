using System;
using System.Collections.Specialized;
using ADODB;

namespace PellaLor.Enterprise.MailServer
{
	/// <summary>
	/// A mail message stored on the Exchange server, accessed through the Exchange OLE DB provider.
	/// </summary>
	public class ExchangeMailMessage : PellaLor.Enterprise.Interface.IMailMessage, IDisposable
	{
		private PellaLor.Enterprise.Interface.IUser _owner = null;
		private string _permanentUri;
		private string _from;
		private string _to = "";
		private string _bcc = "";
		private string _cc = "";
		private bool _hasAttachments = false;
		private string _originalMessage = "";
		private string[] _clientMessages = null;
		private string _subject = "";
		private string _blockedByFilterGUID = null;

		/// <summary>
		/// Constructor to create a new instance of the class ExchangeMailMessage.
		/// </summary>
		/// <param name="owner">The owner of the message.</param>
		/// <param name="loadFromUri">The uri to load the mail message from.</param>
		public ExchangeMailMessage(PellaLor.Enterprise.Interface.IUser owner, string loadFromUri)
		{
			// The position is written to the error log to show how far loading got before a
			// failure.
			int position = 0;
			this._owner = owner;
			ADODB.Connection con = new Connection();
			// Each member opens its own connection to the message URI through the Exchange OLE DB
			// provider rather than keeping one open.
			con.Provider = "ExOLEDB.DataSource";
			try
			{
				position = 1;
				con.Open(loadFromUri, "", "", (int)ADODB.ConnectOptionEnum.adConnectUnspecified);
				position = 2;
				ADODB.Record record = new ADODB.Record();
				record.Open(loadFromUri, con, ADODB.ConnectModeEnum.adModeRead, ADODB.RecordCreateOptionsEnum.adFailIfNotExists, ADODB.RecordOpenOptionsEnum.adOpenRecordUnspecified, "", "");
				position = 3;
				this._permanentUri = record.Fields["http://schemas.microsoft.com/exchange/permanenturl"].Value.ToString();
				position = 4;
				// The sender is taken from the first field that is present, in this order:
				// fromemail, sender, mailheader from, reply-to. If none is present, _from stays
				// null.
				if( record.Fields["urn:schemas:httpmail:fromemail"] != null && record.Fields["urn:schemas:httpmail:fromemail"].Value != null )
				{
					this._from = record.Fields["urn:schemas:httpmail:fromemail"].Value.ToString();
				}
				else if( record.Fields["urn:schemas:httpmail:sender"] != null && record.Fields["urn:schemas:httpmail:sender"].Value != null )
				{
					string senderEmail = record.Fields["urn:schemas:httpmail:sender"].Value.ToString();
					// The address is cut out of the angle brackets, so "Ann <ann@host>" becomes
					// "ann@host". A value without brackets is kept whole.
					if( senderEmail.IndexOf( "<" ) > -1 )
					{
						senderEmail = senderEmail.Substring( senderEmail.IndexOf( "<" ) + 1 );
					}
					if( senderEmail.IndexOf( ">" ) > -1 )
					{
						senderEmail = senderEmail.Substring( 0, senderEmail.IndexOf( ">" ) );
					}
					this._from = senderEmail;
				}
				else if( record.Fields["urn:schemas:mailheader:from"] != null && record.Fields["urn:schemas:mailheader:from"].Value != null )
				{
					string senderEmail = record.Fields["urn:schemas:mailheader:from"].Value.ToString();
					if( senderEmail.IndexOf( "<" ) > -1 )
					{
						senderEmail = senderEmail.Substring( senderEmail.IndexOf( "<" ) + 1 );
					}
					if( senderEmail.IndexOf( ">" ) > -1 )
					{
						senderEmail = senderEmail.Substring( 0, senderEmail.IndexOf( ">" ) );
					}
					this._from = senderEmail;
				}
				else if( record.Fields["urn:schemas:httpmail:reply-to"] != null && record.Fields["urn:schemas:httpmail:reply-to"].Value != null )
				{
					string senderEmail = record.Fields["urn:schemas:httpmail:reply-to"].Value.ToString();
					if( senderEmail.IndexOf( "<" ) > -1 )
					{
						senderEmail = senderEmail.Substring( senderEmail.IndexOf( "<" ) + 1 );
					}
					if( senderEmail.IndexOf( ">" ) > -1 )
					{
						senderEmail = senderEmail.Substring( 0, senderEmail.IndexOf( ">" ) );
					}
					this._from = senderEmail;
				}
				if( record.Fields["urn:schemas:httpmail:subject"] != null && record.Fields["urn:schemas:httpmail:subject"].Value != null )
				{
					this._subject = record.Fields["urn:schemas:httpmail:subject"].Value.ToString();
				}
				if( record.Fields["urn:schemas:httpmail:to"].Value != null )
				{
					this._to = record.Fields["urn:schemas:httpmail:to"].Value.ToString();
				}
				if( record.Fields["urn:schemas:httpmail:bcc"].Value != null )
				{
					this._bcc = record.Fields["urn:schemas:httpmail:bcc"].Value.ToString();
				}
				if( record.Fields["urn:schemas:httpmail:cc"].Value != null )
				{
					this._cc = record.Fields["urn:schemas:httpmail:cc"].Value.ToString();
				}
				if( record.Fields["urn:schemas:httpmail:hasattachment"].Value != null )
				{
					// A value that cannot be converted leaves the flag false, so Attachments
					// reports none.
					try
					{
						this._hasAttachments = Convert.ToBoolean( record.Fields["urn:schemas:httpmail:hasattachment"].Value );
					}
					catch
					{
						//ignore
					}
				}
				position = 5;
				record.Close();
				position = 6;
			}
			catch( Exception ex )
			{
				System.Collections.Specialized.NameValueCollection extraInfo = new System.Collections.Specialized.NameValueCollection();
				extraInfo.Add( "MethodPosition", position.ToString() );
				if( owner == null )
				{
					extraInfo.Add( "Owner", "owner == null" );
				}
				else
				{
					extraInfo.Add( "Owner", owner.MailboxUsername + "::" + owner.Username );
				}
				extraInfo.Add( "LoadFromUri", loadFromUri );
				PellaLor.Enterprise.ExceptionManager.Publish( ex, ExceptionLogLevel.Important, extraInfo );
			}
			finally
			{
				// A State of 0 means closed. The connection is only closed if it actually got
				// opened.
				if( con.State != 0 )
				{
					con.Close();
				}
			}
		}

		/// <summary>
		/// Gets the permanent location of the message on the mailserver.
		/// </summary>
		/// <value>The full location used to access the message on the mailserver.</value>
		public string PermanentLocation
		{
			get 
			{
				return this._permanentUri;
			}
		}

		/// <summary>
		/// Gets the owner of the mail message.
		/// </summary>
		/// <value>The user whom the message belongs to.</value>
		public PellaLor.Enterprise.Interface.IUser Owner
		{
			get
			{
				return this._owner;
			}
		}

		/// <summary>
		/// Gets an array containing all recipients in Bcc field.
		/// </summary>
		/// <value>An array containing emailaddresses separated by ';' or empty if none.</value>
		public string[] BccEmail
		{
			get
			{
				// Split always returns at least one element. An empty field yields a single empty
				// string, and "a@x;b@y" yields two addresses.
				return this._bcc.Split( ';' );
			}
		}

		/// <summary>
		/// Gets an array containing all recipients in Cc field.
		/// </summary>
		/// <value>An array containing emailaddresses separated by ';' or empty if none.</value>
		public string[] CcEmail
		{
			get
			{
				return this._cc.Split( ';' );
			}
		}

		/// <summary>
		/// Gets the body of the mail message.
		/// </summary>
		/// <value>The full body of the message (unencoded), and empty string if no body.</value>
		public string MessageBody
		{
			get
			{
				throw new NotImplementedException( "Messagebody not implemented" );
			}
		}

		/// <summary>
		/// Determines whether the current message knows its original message.
		/// </summary>
		/// <value><c>true</c> if the current message know its original message; otherwise, <c>false</c>.
		/// If <c>false</c> then <seealso cref="OrginalMessage" /> will return an empty string and it will
		/// break the integrity of the <seealso cref="Attachments" />. Please do not use the integrated parsing.
		/// </value>
		public bool IsSpecifiedOriginalMessage
		{
			get
			{
				// This is always true for this class, because the raw text is fetched from the
				// store through OrginalMessage.
				return true;
			}
		}
		
		/// <summary>
		/// Gets an array containing all files that are attached this message or an array with length 0 if no attachments.
		/// </summary>
		/// <value>An array containing the full paths to the attached files.</value>
		public string[] Attachments
		{
			get
			{
				// An empty array is returned only when the stored attachment flag is false.
				if( !this._hasAttachments )
				{
					return new string[0];
				}
				else
				{
					throw new NotSupportedException( "Attachements getter not supported" );
				}
			}
		}

		/// <summary>
		/// Gets the original message of the mail message.
		/// </summary>
		/// <value>The full message (unencoded).</value>
		public string OrginalMessage
		{
			get
			{
				// An empty string marks "not loaded yet". A failed load leaves it empty, so the
				// next access tries again.
				if( this._originalMessage == "" )
				{
					ADODB.Connection con = new Connection();
					con.Provider = "ExOLEDB.DataSource";
					int position = 0;
					try
					{
						con.Open( this._permanentUri, "", "", (int)ADODB.ConnectOptionEnum.adConnectUnspecified );
						position++;
						ADODB.Record record = new Record();
						record.Open( this._permanentUri, con, ADODB.ConnectModeEnum.adModeRead, ADODB.RecordCreateOptionsEnum.adFailIfNotExists, ADODB.RecordOpenOptionsEnum.adOpenRecordUnspecified, "", "");
						position++;
						ADODB.Stream strm = new Stream();
						strm.Open(record, ADODB.ConnectModeEnum.adModeRead, StreamOpenOptionsEnum.adOpenStreamFromRecord, "", "" );
						position++;
						// ADO only lets Charset be changed while Position is 0, so the rewind has
						// to come first.
						strm.Position = 0;
						strm.Charset = "ascii";
						// -1 reads the whole stream as one string.
						this._originalMessage = strm.ReadText( -1);
						position++;
						strm.Close();
						position++;
						record.Close();
						position++;
					}
					catch( Exception ex )
					{
						System.Collections.Specialized.NameValueCollection extraInfo = new System.Collections.Specialized.NameValueCollection();
						extraInfo.Add( "MethodPosition", position.ToString() );
						if( this._owner == null )
						{
							extraInfo.Add( "Owner", "owner == null" );
						}
						else
						{
							extraInfo.Add( "Owner", this._owner.MailboxUsername + "::" + this._owner.Username );
						}
						extraInfo.Add( "LoadFromUri", this._permanentUri );
						PellaLor.Enterprise.ExceptionManager.Publish( ex, ExceptionLogLevel.Important, extraInfo );
					}
					finally
					{
						if( con.State != 0 )
						{
							con.Close();
						}
					}
				}
				return this._originalMessage;
			}
		}

		/// <summary>
		/// Gets a string array with all headers from the mail message.
		/// </summary>
		/// <value>An array where each element is a full headerline.</value>
		public string[] Headers
		{
			get
			{
				throw new NotImplementedException( "Headers property not implmented." );
			}
		}
		
		/// <summary>
		/// Gets an array containing all primary recipients in To field.
		/// </summary>
		/// <value>An array containing emailaddresses separated by ';' or empty if none.</value>
		public string[] ToEmail
		{
			get
			{
				return this._to.Split( ';' );
			}
		}

		/// <summary>
		/// Gets the subject of the mail message.
		/// </summary>
		public string Subject
		{
			get
			{
				return this._subject;
			}
		}

		/// <summary>
		/// Gets or sets the GUID of the filter that decided on the message.
		/// </summary>
		public string BlockedByFilterGUID
		{
			get
			{
				return this._blockedByFilterGUID;
			}
			set
			{
				this._blockedByFilterGUID = value;
			}
		}

		/// <summary>
		/// Gets senders email address.
		/// </summary>
		/// <value>Senders email address.</value>
		public string SenderEmail
		{
			get
			{
				return this._from;
			}
		}
		
		/// <summary>
		/// Sets the value of a propertie on the message.
		/// </summary>
		/// <param name="headerName">The name of the propertie.</param>
		/// <param name="headerValue">The new value of the propertie.</param>
		public void SetHeader( string headerName, string headerValue )
		{
			int position = 0;
			ADODB.Connection con = new Connection();
			con.Provider = "ExOLEDB.DataSource";
			try
			{
				con.Open( this._permanentUri, "", "", (int)ADODB.ConnectOptionEnum.adConnectUnspecified );
				// The write runs inside a transaction and only becomes visible in the store after
				// CommitTrans.
				con.BeginTrans();
				position = 1;
				ADODB.Record record = new Record();
				record.Open( this._permanentUri, con, ADODB.ConnectModeEnum.adModeReadWrite, ADODB.RecordCreateOptionsEnum.adFailIfNotExists, ADODB.RecordOpenOptionsEnum.adOpenRecordUnspecified, "", "");
				position = 2;
				// The name is passed without a prefix and the mailheader namespace is added here.
				// For example, "X-Spam" becomes "urn:schemas:mailheader:X-Spam".
				record.Fields["urn:schemas:mailheader:" + headerName].Value = headerValue;
				record.Fields.Update();
				record.Close();
				position = 3;
				con.CommitTrans();
			}
			catch( Exception ex )
			{
				System.Collections.Specialized.NameValueCollection extraInfo = new System.Collections.Specialized.NameValueCollection();
				extraInfo.Add( "MethodPosition", position.ToString() );
				if( this._owner == null )
				{
					extraInfo.Add( "Owner", "owner == null" );
				}
				else
				{
					extraInfo.Add( "Owner", this._owner.MailboxUsername + "::" + this._owner.Username );
				}
				extraInfo.Add( "LoadFromUri", this._permanentUri );
				// Unlike the other members, this error is published without an explicit log level.
				PellaLor.Enterprise.ExceptionManager.Publish( ex, extraInfo );
				// A connection must not be closed with its transaction pending.
				if( position >= 1 && position < 3 )
				{
					con.RollbackTrans();
				}
			}
			finally
			{
				if( con.State != 0 )
				{
					con.Close();
				}
			}
		}

		/// <summary>
		/// Gets the outlook callback/proxy client messages.
		/// </summary>
		/// <value>An array with messages from the client, an empty array if no messages.</value>
		public string[] ClientMessages
		{
			get
			{
				int position = 0;
				// Results are cached after the first successful read, because the read also
				// deletes the notes from the store. A second fetch would find nothing. If the read
				// fails, the field stays null, an empty array is returned and the next call tries
				// again.
				if( this._clientMessages == null )
				{
					ADODB.Connection con = new Connection();
					con.Provider = "ExOLEDB.DataSource";
					try
					{
						con.Open( this._permanentUri, "", "", (int)ADODB.ConnectOptionEnum.adConnectUnspecified );
						position = 1;
						// The reading, deleting and resetting below are committed as one
						// transaction.
						con.BeginTrans();
						position = 2;
						ADODB.Record record = new Record();
						record.Open( this._permanentUri, con, ADODB.ConnectModeEnum.adModeReadWrite, ADODB.RecordCreateOptionsEnum.adFailIfNotExists, ADODB.RecordOpenOptionsEnum.adOpenRecordUnspecified, "", "");
						position = 3;
						int messageCount = 0;
						if( record.Fields["http://www.pellalor.com/enterprise/query/count"] != null && record.Fields["http://www.pellalor.com/enterprise/query/count"].Value != null )
						{
							messageCount = Convert.ToInt32( record.Fields["http://www.pellalor.com/enterprise/query/count"].Value );
						}
						// Throwing here jumps straight to the catch, which recognises this exact
						// message text and skips logging. Changing either string means an empty
						// store gets logged as a warning.
						if( messageCount == 0 )
						{
							record.Close();
							throw new Exception( "no new messages" );
						}
						position = 4;
						System.Collections.ArrayList list = new System.Collections.ArrayList();
						// The notes are stored as numbered fields item0 to item(count-1). A count
						// of 3 reads item0, item1 and item2.
						for( int i = 0; i < messageCount; i++ )
						{
							if( record.Fields["http://www.pellalor.com/enterprise/query/item" + i] != null && record.Fields["http://www.pellalor.com/enterprise/query/item" + i].Value != null )
							{
								list.Add( record.Fields["http://www.pellalor.com/enterprise/query/item" + i].Value.ToString() );
							}
							// Each slot is deleted even when its value is null, so no stale item
							// fields are left behind for the next batch.
							record.Fields.Delete( "http://www.pellalor.com/enterprise/query/item" + i );
						}
						position = 5;
						// The counter is reset in the same transaction as the deletes, so the
						// slots and the counter are committed together.
						record.Fields["http://www.pellalor.com/enterprise/query/count"].Value = "0";
						record.Fields.Update();
						position = 6;
						con.CommitTrans();
						position = 7;
						record.Close();
						this._clientMessages = list.ToArray( typeof( string ) ) as string[];
					}
					catch( Exception ex )
					{
						//if we don't have any new messages, the isn't any need to log that
						if( ex.Message != "no new messages" )
						{
							System.Collections.Specialized.NameValueCollection extraInfo = new System.Collections.Specialized.NameValueCollection();
							extraInfo.Add( "MethodPosition", position.ToString() );
							if( this.Owner == null )
							{
								extraInfo.Add( "Owner", "owner == null" );
							}
							else
							{
								extraInfo.Add( "Owner", this.Owner.MailboxUsername + "::" + this.Owner.Username );
							}
							extraInfo.Add( "LoadFromUri", this._permanentUri );
							PellaLor.Enterprise.ExceptionManager.Publish( ex, ExceptionLogLevel.Medium, extraInfo );
						}
						// A connection must not be closed with its transaction pending.
						if( position >= 2 && position < 7 )
						{
							con.RollbackTrans();
						}
					}
					finally
					{
						if( con.State != 0 )
						{
							con.Close();
						}
					}
				}
				if( this._clientMessages == null )
				{
					return new string[0];
				}
				else
				{
					return this._clientMessages;
				}
			}
		}

		/// <summary>
		/// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
		/// </summary>
		public void Dispose()
		{
			// Only the owner reference is dropped. The store connections are opened and closed
			// inside each member, so there is nothing else to release.
			this._owner = null;
			GC.SuppressFinalize( this );
		}
	}
}
