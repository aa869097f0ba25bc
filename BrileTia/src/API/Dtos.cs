/*
 * Declares the JSON shapes exchanged with the server through Client: the bodies it posts and the
 * replies it deserializes. Each JsonProperty attribute fixes the JSON key for its property, so
 * renaming a C# property keeps the wire key, while changing the attribute string changes the
 * mapping. Nullable value types leave a missing key as null rather than 0 or false, and nested
 * lists give tree-shaped replies. The only members outside the wire format are Command's two
 * JsonIgnore properties.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace API
{
    // login and session
    public class User
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("login")] public string Login { get; set; }
        [JsonProperty("email")] public string Email { get; set; }
        [JsonProperty("password")] public string Password { get; set; }
        [JsonProperty("brileTiaDate")] public DateTime? BrileTiaDate { get; set; }
        [JsonProperty("pozostalychDniLicencji")] public int? PozostalychDniLicencji { get; set; }
        [JsonProperty("demo")] public bool? Demo { get; set; }
    }

    public class UserAdmin
    {
    }

    public class InfoMessage
    {
        [JsonProperty("show")] public bool? Show { get; set; }
        [JsonProperty("text")] public string Text { get; set; }
        [JsonProperty("time")] public int? Time { get; set; }
    }

    public class LockedProcess
    {
        [JsonProperty("processName")] public string ProcessName { get; set; }
    }

    public class Survey
    {
        /// <summary>
        /// Id is a plain int, so a reply without it deserializes to 0, not null.
        /// </summary>
        [JsonProperty("id")] public int Id { get; set; }
        [JsonProperty("headerText")] public List<string> HeaderText { get; set; }
        [JsonProperty("footerText")] public List<string> FooterText { get; set; }
    }

    public class SurveyForUser
    {
        /// <summary>
        /// ApiSurveysForUserAsync returns this type: one survey header plus its list of questions.
        /// </summary>
        [JsonProperty("survey")] public Survey Survey { get; set; }
        [JsonProperty("questions")] public List<SurveyQuestion> Questions { get; set; }
    }

    public class SurveyQuestion
    {
        [JsonProperty("id")] public int Id { get; set; }
        [JsonProperty("questionType")] public string QuestionType { get; set; }
        [JsonProperty("language")] public string Language { get; set; }
        [JsonProperty("questionText")] public string QuestionText { get; set; }
        [JsonProperty("options")] public List<string> Options { get; set; }
    }

    public class SurveyUserAnswer
    {
        [JsonProperty("id")] public int Id { get; set; }
        [JsonProperty("surveyUserId")] public int SurveyUserId { get; set; }
        [JsonProperty("surveyQuestionId")] public int SurveyQuestionId { get; set; }
        [JsonProperty("answer")] public string Answer { get; set; }
    }

    public class SurveyUserResponse
    {
        /// <summary>
        /// ApiSurveysSubmitAsync posts this type as its body.
        /// </summary>
        [JsonProperty("surveyId")] public int SurveyId { get; set; }
        [JsonProperty("answers")] public List<SurveyUserAnswer> Answers { get; set; }
    }

    public class ChangeEmailRequest
    {
        [JsonProperty("email")] public string Email { get; set; }
    }

    public class ChangePasswordRequest
    {
        [JsonProperty("password")] public string Password { get; set; }
    }

    public class UserChangeResponse
    {
        /// <summary>
        /// Ok is nullable, so a reply without the key leaves it null, which is neither true nor
        /// false.
        /// </summary>
        [JsonProperty("ok")] public bool? Ok { get; set; }
        [JsonProperty("message")] public string Message { get; set; }
    }

    // server file database
    public class FolderRequest
    {
        /// <summary>
        /// Both ApiPlikiSearchAsync and ApiPlikiFolderAsync post this type.
        /// </summary>
        [JsonProperty("path")] public string Path { get; set; }
    }

    public class Folder
    {
        [JsonProperty("path")] public string Path { get; set; }
        [JsonProperty("tokeny")] public int? Tokeny { get; set; }
        /// <summary>
        /// Newtonsoft.Json fills an ICollection&lt;T&gt; property with a new List&lt;T&gt; when it
        /// reads the reply.
        /// </summary>
        [JsonProperty("subfoldersDef")] public ICollection<SubfolderDefinition> SubfoldersDef { get; set; }
        [JsonProperty("filesDef")] public ICollection<FileDefinition> FilesDef { get; set; }
    }

    public class SubfolderDefinition
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("path")] public string Path { get; set; }
    }

    public class FileDefinition
    {
        [JsonProperty("path")] public string Path { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("price")] public int? Price { get; set; }
        [JsonProperty("file")] public string File { get; set; }
    }

    public class FileRequst
    {
        [JsonProperty("path")] public string Path { get; set; }
        [JsonProperty("file")] public string File { get; set; }
        /// <summary>
        /// ApiPlikiFileAsync both posts and returns this type, so the same shape goes out and comes
        /// back.
        /// </summary>
        [JsonProperty("definition")] public FileDefinition Definition { get; set; }
        [JsonProperty("message")] public string Message { get; set; }
    }

    // service requests
    public class ServiceFile
    {
        /// <summary>
        /// No NullValueHandling is set, so JsonConvert.SerializeObject writes unset nullable fields
        /// such as these ids as explicit null when the file is posted.
        /// </summary>
        [JsonProperty("id")] public int? Id { get; set; }
        [JsonProperty("requestId")] public int? RequestId { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("content")] public string Content { get; set; }
    }

    public class ServiceComment
    {
        [JsonProperty("user")] public string User { get; set; }
        [JsonProperty("text")] public string Text { get; set; }
        [JsonProperty("seen")] public bool? Seen { get; set; }
        [JsonProperty("creationDate")] public DateTime? CreationDate { get; set; }
        [JsonProperty("seenDate")] public DateTime? SeenDate { get; set; }
    }

    // calculators: type -> brand -> model -> controller
    public class TypSterownika
    {
        [JsonProperty("name")] public string Name { get; set; }
        /// <summary>
        /// ApiSterownikitypyfullAsync returns a list of this type, so a single call delivers every
        /// nested level down to each controller's files.
        /// </summary>
        [JsonProperty("marki1")] public List<MarkaSterownika> Marki1 { get; set; }
    }

    public class MarkaSterownika
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("modele1")] public List<ModelSterownika> Modele1 { get; set; }
    }

    public class ModelSterownika
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("sterowniki1")] public List<DefinicjaSterownika> Sterowniki1 { get; set; }
    }

    public class DefinicjaSterownika
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("price")] public int? Price { get; set; }
        [JsonProperty("files")] public List<RequestedFile> Files { get; set; }
    }

    public class RequestedFile
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("size")] public int? Size { get; set; }
        /// <summary>
        /// Newtonsoft.Json writes and reads byte[] as a base64 string.
        /// </summary>
        [JsonProperty("data")] public byte[] Data { get; set; }
    }

    public class MethodTable
    {
    }

    public class MethodDescription
    {
    }

    /// <summary>
    /// ApiSterownikReadAsync returns a list of these name and value pairs. HasAlert stays null when
    /// the key is absent.
    /// </summary>
    public class DaneSterownika
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("value")] public string Value { get; set; }
        [JsonProperty("hasAlert")] public bool? HasAlert { get; set; }
        [JsonProperty("alert")] public string Alert { get; set; }
    }

    // old serial page: brand -> component -> type -> ECU -> command
    public class MenuItem
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("licence")] public string Licence { get; set; }
        /// <summary>
        /// Ecu is a string, the same kind of value that ProtocolEcuAsync sends as its ecu query
        /// key.
        /// </summary>
        [JsonProperty("ecu")] public string Ecu { get; set; }
    }

    public class ECU
    {
        [JsonProperty("config")] public EcuConfig Config { get; set; }
        /// <summary>
        /// Commands are plain strings, and ProtocolCommandAsync takes a string name and returns a
        /// full Command.
        /// </summary>
        [JsonProperty("commands")] public List<string> Commands { get; set; }
    }

    public class EcuConfig
    {
        [JsonProperty("physical")] public string Physical { get; set; }
        [JsonProperty("baudrate")] public int? Baudrate { get; set; }
        /// <summary>
        /// The key is written as "caN_TX". On reading, Newtonsoft.Json also accepts other casings
        /// because it falls back to case-insensitive matching.
        /// </summary>
        [JsonProperty("caN_TX")] public string CaN_TX { get; set; }
        [JsonProperty("caN_RX")] public string CaN_RX { get; set; }
    }

    public class Command
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("steps")] public List<CommandStep> Steps { get; set; }
        /// <summary>
        /// step and Continue are never read from or written to JSON, so every deserialized Command
        /// starts with 0 and true.
        /// </summary>
        [JsonIgnore] public int step { get; set; }
        [JsonIgnore] public bool Continue { get; set; } = true;
    }

    public class CommandStep
    {
        [JsonProperty("type")] public string Type { get; set; }
        [JsonProperty("payload")] public List<CommandPayload> Payload { get; set; }
        /// <summary>
        /// A step can hold further steps for the positive and negative reply, so the steps form a
        /// tree. A missing branch stays null.
        /// </summary>
        [JsonProperty("response_positive")] public CommandStep Response_positive { get; set; }
        [JsonProperty("response_negative")] public CommandStep Response_negative { get; set; }
    }

    public class CommandPayload
    {
        [JsonProperty("datatype")] public string Datatype { get; set; }
        [JsonProperty("value")] public string Value { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("byte_index")] public int? Byte_index { get; set; }
    }

    // box menus: vehicles with library commands
    public class ICar
    {
        [JsonProperty("brand")] public string Brand { get; set; }
        [JsonProperty("model")] public string Model { get; set; }
        [JsonProperty("car")] public string Car { get; set; }
        [JsonProperty("variant")] public string Variant { get; set; }
        /// <summary>
        /// Connect and Disconnect are single commands, while Commands holds the rest of the
        /// vehicle's list.
        /// </summary>
        [JsonProperty("connect")] public ICarCommand Connect { get; set; }
        [JsonProperty("disconnect")] public ICarCommand Disconnect { get; set; }
        [JsonProperty("commands")] public List<ICarCommand> Commands { get; set; }
    }

    public class ICarCommand
    {
        [JsonProperty("name")] public string Name { get; set; }
        /// <summary>
        /// LibraryName is a string, like the library query value that ApiBrandsDownloadLibraryAsync
        /// sends.
        /// </summary>
        [JsonProperty("libraryName")] public string LibraryName { get; set; }
        [JsonProperty("actionClass")] public string ActionClass { get; set; }
        [JsonProperty("actionName")] public string ActionName { get; set; }
    }

    // script-driven ECUs
    public class MenuList
    {
        /// <summary>
        /// topName and id are the same two query keys that ProtocolEcunewAsync sends.
        /// </summary>
        [JsonProperty("topName")] public string TopName { get; set; }
        [JsonProperty("id")] public string Id { get; set; }
    }

    public class EcuNew
    {
        /// <summary>
        /// ProtocolEcunewAsync returns this type.
        /// </summary>
        [JsonProperty("protocols")] public List<ProtocolNew> Protocols { get; set; }
        [JsonProperty("inputs")] public List<CommandNewParameter> Inputs { get; set; }
    }

    public class ProtocolNew
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("images")] public List<string> Images { get; set; }
        [JsonProperty("imagesBase64")] public List<string> ImagesBase64 { get; set; }
        /// <summary>
        /// Read, Write, Connect and Disconnect are plain string lists with no further structure in
        /// this class.
        /// </summary>
        [JsonProperty("read")] public List<string> Read { get; set; }
        [JsonProperty("write")] public List<string> Write { get; set; }
        [JsonProperty("connect")] public List<string> Connect { get; set; }
        [JsonProperty("disconnect")] public List<string> Disconnect { get; set; }
    }

    public class CommandNew
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("input")] public List<CommandNewParameter> Input { get; set; }
        [JsonProperty("output")] public List<CommandNewParameter> Output { get; set; }
        /// <summary>
        /// Each step carries only a script text. ProtocolEcucommandAsync returns a list of these
        /// commands.
        /// </summary>
        [JsonProperty("steps")] public List<CommandNewStep> Steps { get; set; }
    }

    public class CommandNewStep
    {
        [JsonProperty("scriptContent")] public string ScriptContent { get; set; }
    }

    public class CommandNewParameter
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("type")] public string Type { get; set; }
        /// <summary>
        /// Value is a string whatever Type says, so any conversion happens outside this class.
        /// </summary>
        [JsonProperty("value")] public string Value { get; set; }
    }
}
