using System;
using System.Collections;
using System.Collections.Generic;
using System.IO; 
using System.Xml;
using TelteRo.Fusion;
using TelteRo.Fusion.Interface.Base;
using TelteRo.Fusion.Node.Base; 
using TelteRo.Nodes.Response;
using TelteRo.Nodes.Response.Base;
using TelteRo.WSE.PublicTools.Helpers;
using TelteRo.WSE.PublicTools.Domain; 
using System.Web; 
using System.Net;
using TelteRo.Util.Tracing;

namespace TelteRo.Fusion.Node.GenericBackend
{
	public class GenericBackendService : cBEServiceBase
	{ 
		private string m_gatewayUrl;
		private string m_username;	
		private string m_password;	
		private string m_targetDomain;	
		private string m_reqXMLTemplate;	
		private string m_respXMLTemplate; 
		private string m_startFormat;	
		private string m_endFormat; 
		private string m_translationWebServiceUrl;
		private int m_timeout; 
		private bool m_useGateway;

		//This hashtable will hold all the return arguments of method 
		//Key will be an int that will be the argnum and value will be returned argument
		//This is needed because we don't know in the XMLTemplate file the total number of return arguments and in 
		//which order they may come
		private Hashtable m_hashResponseArgs;
	 
		#region "public Methods"
		public GenericBackendService()
		{		
			// constructor updated with service name, description & reference url
			this.setNames( "TelteRo.Fusion.Node.GenericBackend.GenericBackendService",
						"Generic Node to handle Integration with 3rd Party Backend Services", "");
			//Setting the defaults 
			m_useGateway = true;
			// The default is 140 seconds, used when GatewayTimeout is empty.
			m_timeout = 140000;
		}  

		protected override bool OnPostInitNode()
		{
			m_gatewayUrl = getCustomProperty("GatewayUrl");
			m_username = getCustomProperty("Username");
			m_password = getCustomProperty("Password");
			m_targetDomain = getCustomProperty("TargetDomain"); 
			m_translationWebServiceUrl = getCustomProperty("WebserviceUrl");
			m_reqXMLTemplate = getCustomProperty("RequestXMLTemplateFilePathAndName");			
			m_respXMLTemplate = getCustomProperty("ResponseXMLTemplateFilePathAndName");
			string tempTimeout = getCustomProperty("GatewayTimeout");
			m_startFormat = getCustomProperty("StartFormat");
			m_endFormat = getCustomProperty("EndFormat");
  
			// Any non-empty WebserviceUrl switches the node to the HTTP form post, even when a
			// GatewayUrl is also set.
			if (m_translationWebServiceUrl != null && !m_translationWebServiceUrl.Equals(""))
			{
				m_useGateway = false;
			} 
  
			if ((m_gatewayUrl == null || m_gatewayUrl.Equals("")))
			{
				if (m_translationWebServiceUrl == null || m_translationWebServiceUrl.Equals(""))
				{
					TraceWrapper.TraceError("Both the Gateway URL and the translation Webservice URL are missing");
					this.OutputLogMessage(eLogLevel.LOG_FAIL, "Both the Gateway URL and the translation Webservice URL are missing",String.Empty);
					return false;
				}
			}

			// Username, Password and TargetDomain are required whenever GatewayUrl is set,
			// even if the form post will be used.
			if (m_gatewayUrl != null && !m_gatewayUrl.Equals(""))
			{
				if (m_username==null || m_username.Equals("") 
					|| m_password==null || m_password.Equals("")
					|| m_targetDomain==null || m_targetDomain.Equals(""))
				{
					TraceWrapper.TraceError("Need to connect through the Gateway but the required information is missing");
					this.OutputLogMessage(eLogLevel.LOG_FAIL, "Need to connect through the Gateway but the required information is missing",String.Empty);
					return false;
				}
			}
 
			if ((tempTimeout != null) && !tempTimeout.Equals(""))
			{
				// The value is in milliseconds and applies only to the gateway proxy. A
				// non-numeric value throws here.
				m_timeout = Convert.ToInt32(tempTimeout);
			} 
  
			// Both markers are required, because every placeholder lookup depends on them.
			if (m_startFormat==null || m_startFormat.Equals("") || m_endFormat==null || m_endFormat.Equals(""))
			{
				this.OutputLogMessage(eLogLevel.LOG_FAIL, "Error reading Start/End Format for the Backend Node Template XML" ,String.Empty);
				return false;
			}
 
			TraceWrapper.TraceInfo("Node init successful");
			return base.OnPostInitNode();
		}  

		/// <summary>
		/// Returns null on any failure, after logging the exception.
		/// </summary>
		public override IMessage HandleRequest(IMessage msg)
		{
			try
			{
				cResponseMessage inputMsg = msg as cResponseMessage;
  
				XmlDocument doc = LoadAndProcessRequestXMLTemplate(inputMsg.Content.Arguments);
				this.OutputLogMessage(eLogLevel.LOG_INFO,  "Request XML Formatted" , "");
  
				string backendResponseString = CallBackend(doc);
  
				LoadAndProcessResponseXMLTemplate(backendResponseString);
				this.OutputLogMessage(eLogLevel.LOG_INFO,  "Response XML Formatted" , "");

				cResponseMessage returnMessage = new cResponseMessage(inputMsg.ServiceInfo.UID, inputMsg.IsSessionless);
				returnMessage.Content.Arguments = PopulateReturnArgs();
 
				return returnMessage;
			} 
			catch(Exception e)
			{
				TraceWrapper.TraceError(e.ToString());
				this.OutputLogMessage(eLogLevel.LOG_FAIL, "Generic Backend Node Failed", e.ToString());
				return null;
			}
		}
		#endregion

		#region "private methods"
		/// <summary>
		/// The template is loaded as a DOM to be edited, and read again with a reader to find
		/// placeholders. Each placeholder found by the reader is matched to an element with the
		/// same tag name whose current value is still the identical placeholder text. It is
		/// replaced with the typed argument.
		/// </summary>
		private XmlDocument LoadAndProcessRequestXMLTemplate(IList args)
		{ 
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.Load(m_reqXMLTemplate);
  
				using XmlTextReader reader=new XmlTextReader(m_reqXMLTemplate);
				reader.WhitespaceHandling = WhitespaceHandling.None;
  
				string localName = "";  
				while (!reader.EOF)
				{ 
					reader.Read(); 
					switch(reader.NodeType)
					{
						case XmlNodeType.Element:
						{ 
							localName = reader.Name;
							if(reader.HasAttributes)
							{
								while (reader.MoveToNextAttribute()) 
								{ 
									System.Xml.XmlNodeList nList = doc.GetElementsByTagName(localName);
									IEnumerator enumerator = nList.GetEnumerator();
									while(enumerator.MoveNext())
									{
										if (enumerator.Current is XmlElement)
										{
											XmlElement xmlReturnElement = (XmlElement)enumerator.Current;  
											string readerAttribValue = reader.Value;
  
											if (FollowsFormat(readerAttribValue))
											{
												string templateValue = xmlReturnElement.GetAttribute(reader.Name);
  
												//if template string and reader string are same then we have a match.
												//else continue
												if (!templateValue.Equals(readerAttribValue))
													continue;
  
												string argStringWithoutFormat = ExtractArgumentTypeAndNum(templateValue);
  
												//convert the string returned into correct object
												string returnedDataAsString = ValidateAndReturnArgument(argStringWithoutFormat, args);
  
												xmlReturnElement.SetAttribute(reader.Name,"",returnedDataAsString);
												// Only the first matching element is filled. A later
												// duplicate placeholder is filled when the reader
												// reaches it, because by then the first one no
												// longer matches.
												break;
											}
										}
									}
								}
							}
						}
							break; 
						case XmlNodeType.Text:
						{
							System.Xml.XmlNodeList nList = doc.GetElementsByTagName(localName);
							for(int i=0; i<nList.Count; i++ )
							{
								if (FollowsFormat(reader.Value) && nList[i].InnerText.Equals(reader.Value))
								{
									string argStringWithoutFormat = ExtractArgumentTypeAndNum(reader.Value);
  
									//convert the string returned into correct object
									string returnedDataAsString = ValidateAndReturnArgument(argStringWithoutFormat, args);
  
									nList[i].InnerText = returnedDataAsString;  
									break;
								} 
							}
							break;    
						}
					}				
				} 
				return doc;
			}
			catch(Exception e)
			{
				TraceWrapper.TraceError(e.ToString());
				this.OutputLogMessage(eLogLevel.LOG_FAIL, "Generic Backend Node Failed", e.ToString());
				return null;
			}
		} 
   
		/// <summary>
		/// The backend reply is parsed twice. Its InnerText is itself XML, carried as text inside
		/// the outer document, and that inner XML is what gets read. The inner XML and the response
		/// template are then read node by node in lockstep. They must have the same element and
		/// text structure, or an exception is raised, logged below and passed on to HandleRequest.
		/// </summary>
		private void LoadAndProcessResponseXMLTemplate(string BackendResponseString)
		{ 
			try
			{
				m_hashResponseArgs = new Hashtable();
  
				XmlDocument backendResponseDoc = new XmlDocument();
				// No resolver, so DTDs and external entities in the backend reply are not fetched.
				backendResponseDoc.XmlResolver = null;
				backendResponseDoc.LoadXml(BackendResponseString);
				
				string cleanBackendResponseString = backendResponseDoc.InnerText; 
  
				//Always clean the Response XML. Since there were special characters like \n, \t, space present in the
				//response String
				XmlTextReader readerBackend = new XmlTextReader(new System.IO.StringReader(cleanBackendResponseString));
				readerBackend.XmlResolver = null;
				readerBackend.WhitespaceHandling = WhitespaceHandling.None;
  
				//lets laod the in memory templateXML that SHOULD BE PRESENT ON THE FILE SYSTEM
				using XmlTextReader readerTemplate = new XmlTextReader(m_respXMLTemplate);
				readerTemplate.WhitespaceHandling = WhitespaceHandling.None;    
  				
				string typeAndArgNum = string.Empty ;
				while (!readerBackend.EOF)
				{
					readerTemplate.Read();
					readerBackend.Read();
					switch(readerBackend.NodeType)
					{
						case XmlNodeType.Element:
						{ 
							if (readerTemplate.NodeType != XmlNodeType.Element)
							{
								throw new Exception("Returned XML and Template XML not of same format");
							}
							
							if(readerBackend.HasAttributes && readerTemplate.HasAttributes)
							{
								// Attributes are paired by position, not by name, so the template
								// and the reply must list them in the same order.
								while (readerBackend.MoveToNextAttribute() && readerTemplate.MoveToNextAttribute()) 
								{ 
									if (FollowsFormat(readerTemplate.Value))
									{
										typeAndArgNum = ExtractArgumentTypeAndNum(readerTemplate.Value);
										ConvertAndAddtoHashTable(typeAndArgNum, readerBackend.Value);
									} 
								}
							}
						}
							break; 
						case XmlNodeType.Text:
						{
							if (readerTemplate.NodeType != XmlNodeType.Text)
							{
								throw new Exception("Returned XML and Template XML not of same format");
							}
							
							if (FollowsFormat(readerTemplate.Value))
							{
								typeAndArgNum = ExtractArgumentTypeAndNum(readerTemplate.Value);
								ConvertAndAddtoHashTable(typeAndArgNum, readerBackend.Value);
							} 
							break;    
						}
					}		
				}  
			}
			catch(Exception e)
			{
				TraceWrapper.TraceError(e.ToString());
				this.OutputLogMessage(eLogLevel.LOG_FAIL, "Generic Backend node Failed", e.ToString());
				throw;
			}
		} 
   
		/// <summary>
		/// Chooses the transport once per call: the gateway by default, or the form post whenever
		/// OnPostInitNode found a WebserviceUrl.
		/// </summary>
		private string CallBackend(XmlDocument reqdoc)
		{
			string responseString="";
			if (m_useGateway)
			{ 
				responseString = CallBackendThroughGateway(reqdoc);				
			}
			else
			{ 
				responseString = CallBackendThroughWebService(reqdoc);
			}
			return responseString;
		}
		
		private string CallBackendThroughGateway(XmlDocument reqdoc)
		{
			// Authenticates with a username token and names the target domain before sending the
			// request XML.
			GPGatewayProxy proxy=new GPGatewayProxy(this.m_gatewayUrl);
			proxy.Timeout = this.m_timeout;
			
			PublicSecurityHelper.AddUsernameToken(proxy, m_username, m_password);
			PublicTargetDomainHelper.AddTargetDomainInfo(proxy,m_targetDomain);
			string strOuter = reqdoc.OuterXml;
			this.OutputLogMessage(eLogLevel.LOG_INFO, "About to call Gateway with ", strOuter);
			string responseString = proxy.ProcessMessage(reqdoc.OuterXml);
			 
			return responseString;
		} 

		private string CallBackendThroughWebService(XmlDocument reqdoc)
		{ 
			System.Net.WebRequest myReq = null;
			System.Net.WebResponse myRes = null;
			System.IO.Stream getStream = null;
			System.IO.Stream postStream = null;
			System.IO.StreamReader sr = null; 
			
			string responseString = string.Empty;
			string currReqDocStr = reqdoc.OuterXml;
			this.OutputLogMessage(eLogLevel.LOG_INFO, 
				"About to call Webservice with ", currReqDocStr); 
			try
			{ 
				// The whole request XML is sent as a single form field named s. UrlEncode output
				// is ASCII, so the ASCII encoding below loses nothing.
				currReqDocStr = "s=" + HttpUtility.UrlEncode (currReqDocStr); 

				//writing so that can send it as form input
				System.Text.ASCIIEncoding Ascii = new System.Text.ASCIIEncoding();
				byte[] qualifiedByteArray = Ascii.GetBytes(currReqDocStr);
				 
				System.Uri webserviceUri = new Uri(m_translationWebServiceUrl);
				TraceWrapper.TraceVerbose("Sending request to " + m_translationWebServiceUrl);

				// Code for POST						
				myReq = System.Net.WebRequest.Create (webserviceUri);
				// ContentLength must equal the byte count written below, or the request fails.
				myReq.ContentLength = qualifiedByteArray.Length;
				myReq.ContentType="application/x-www-form-urlencoded"; 
				// Important not to forget to say that this will be a POST
				myReq.Method = "POST";
						 
				// Get Stream object 
				postStream = myReq.GetRequestStream ();
				// Write the data out
				postStream.Write(qualifiedByteArray, 0, qualifiedByteArray.Length);  

				myRes = myReq.GetResponse ();
				getStream = myRes.GetResponseStream();
			 
				//read the data out in a stream object 
				sr = new System.IO.StreamReader (getStream); 
				responseString= sr.ReadToEnd();
			} 
			catch(WebException httpWebException) 
			{
				// Rethrown so HandleRequest logs it and returns null.
				throw httpWebException;
			} 
			finally
			{  
				if (postStream!= null)
					postStream.Close();
				if (sr!=null)
					sr.Close();
				if (getStream!=null)
					getStream.Close();
			}
			return responseString;
		}
		
		/// <summary>
		/// Response values are keyed by argument number and copied out in order 0..Count-1. With
		/// keys 0, 1 and 3, Count is 3, so index 2 comes back null and argument 3 is dropped.
		/// Numbering in the response template should therefore be contiguous from 0.
		/// </summary>
		private IList PopulateReturnArgs()
		{
			ArrayList retList = new ArrayList();
			int num = m_hashResponseArgs.Count;
			for (int i=0; i<num; i++)
			{
				retList.Add(m_hashResponseArgs[i]);
			}
			return retList;
		}
		
		/// <summary>
		/// Takes a "type:argnum" string, such as "i:2", and stores the backend value under that
		/// number: i becomes Int32, b becomes Boolean, s becomes a trimmed string. Any other type
		/// letter, or a string with no colon, is ignored. A repeated argnum makes Hashtable.Add
		/// throw, which fails the request.
		/// </summary>
		private void ConvertAndAddtoHashTable(string typeAndArgNum, string readerValue)
		{
			int colonIndex = typeAndArgNum.IndexOf(":");
			if(colonIndex!= -1)
			{
				string type = typeAndArgNum.Substring(0,colonIndex);
	            string argnum = typeAndArgNum.Substring(colonIndex+1);
				if (type.Equals("i"))
				{
					// A non-numeric value throws a FormatException here, which fails the request.
					m_hashResponseArgs.Add(Convert.ToInt32(argnum.Trim()), Convert.ToInt32(readerValue.Trim()));
				}
				else if(type.Equals("b"))
				{
					// Only the exact text "1" counts as true. "true", "0" and anything else give
					// false.
					m_hashResponseArgs.Add(Convert.ToInt32(argnum.Trim()), (readerValue.Trim().Equals("1")?true:false));
				}
				else if(type.Equals("s"))
				{
					m_hashResponseArgs.Add(Convert.ToInt32(argnum.Trim()), readerValue.Trim());
				}
			}
		}
		 
		private bool FollowsFormat(string value)
		{
			if(value.StartsWith(m_startFormat) && value.EndsWith(m_endFormat)) 
			{
				return true ;
			}
			else 
			{
				return false;
			}
		}
		
		/// <summary>
		/// Strips the start and end markers. For example, with StartFormat "{" and EndFormat "}",
		/// "{s:0}" gives "s:0". Callers must have checked FollowsFormat first, or Substring can
		/// throw.
		/// </summary>
		private string ExtractArgumentTypeAndNum(string readerValue)
		{ 
			int start = m_startFormat.Length;
			int end = readerValue.Length-m_endFormat.Length;
			return readerValue.Substring(start, (end-start));
		}
		
		/// <summary>
		/// Returns the incoming argument as text only if its runtime type matches the placeholder
		/// letter. "i:1" needs args[1] to be an Int32. A type mismatch, an unknown letter or a
		/// missing colon yields an empty string rather than an error. An index beyond args still
		/// throws.
		/// </summary>
		private string ValidateAndReturnArgument(string typeAndArgNum, IList args)
		{
			int colonIndex = typeAndArgNum.IndexOf(":");
			if(colonIndex!= -1)
			{
				string type = typeAndArgNum.Substring(0,colonIndex);
				string argnum = typeAndArgNum.Substring(colonIndex+1);
				Object argObj = args[Convert.ToInt32(argnum)];
				if (type.Equals("i"))
				{
					if(argObj.GetType().Name.Equals("Int32"))
						return argObj.ToString();
					else
						return "";
				} 
				else if (type.Equals("s"))
				{
					if(argObj.GetType().Name.Equals("String"))
						return argObj.ToString();
					else
						return "";
				}
				else if (type.Equals("b"))
				{
					if(argObj.GetType().Name.Equals("Boolean"))
						return argObj.ToString();
					else
						return "";
				}		
			}  
			else
			{
				return "";
			}
			return "";
		}
		#endregion
	}
}
