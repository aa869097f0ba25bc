/*
 * Turns one line of space-separated KEY=value fields into a ResponseObject. The constructor
 * collects every FRAME value into Frame in order and puts the other fields in a temporary
 * dictionary. GetValue then fills the named string properties from it, using an empty string for
 * absent keys. A non-empty DATA value is also decoded from hex into DataByte.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace N
{

    public class ResponseObject
    {
        public List<string> Frame { get; set; } = new List<string>();
        public ResponseMessage Result { get; set; } = new ResponseMessage() { Data = new Dictionary<string, string>() };
        public ResponseObject(string line)
        {
            // Fields are separated by spaces and each one is a KEY=value pair; an empty line or
            // doubled spaces yield empty items.
            string[] items = line.Split(' ');  // id=11B uds=6201F189565731323334353637383930
            Dictionary<string, string> data = new Dictionary<string, string>();
            foreach (string item in items)
            {
                // An item without '=' (an empty one included) carries no field and is skipped.
                string[] field = item.Split('=');
                // Only the text between the first and second '=' becomes the value, so A=B=C gives
                // B and C is dropped.
                if (field.Length < 2)
                    continue;
                if (field[0] == "FRAME")
                {
                    Frame.Add(field[1]);
                }
                else
                {
                    // A repeated non-FRAME key makes Add throw, so construction fails.
                    data.Add(field[0], field[1]);
                }


            }
            // Lookups are case-sensitive and must match these exact key spellings.
            Id = GetValue(data, "ID");
            CAN = GetValue(data, "CAN");
            Uds = GetValue(data, "UDS");
            Error = GetValue(data, "ERROR");
            Len = GetValue(data, "LEN");
            Data = GetValue(data, "DATA");
            Num= GetValue(data, "Num");

            if (Data != "")
            {
                // Throws on odd length or non-hex characters; DATA=0A1B gives bytes 0x0A, 0x1B.
                DataByte = Convert.FromHexString(Data);
            }

        }

        private string GetValue(Dictionary<string,string> data, string key)
        {
            if (!data.Keys.Contains(key))
            {
                return "";
            }
            return data[key];
        }

        public string Id { get; set; }
        public string Uds { get; set; }

        public string Phisical { get; set; }
        public byte[] DataByte { get; set; }
        public string Error { get; set; }

        public string Len { get; set; }
        public string Data { get; set; }
        public string CAN { get; set; }

        public string Num { get; set; }
    }


    public class ResponseMessage
    {
        public bool Valid { get; set; }

        public Dictionary<string, string> Data { get; set; } = new Dictionary<string, string>();
    }


}
