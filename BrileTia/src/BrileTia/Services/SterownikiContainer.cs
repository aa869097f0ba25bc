using API;

namespace BrileTia.Services
{
    /// <summary>State of the controller calculator shared by its page, its child components and SterownikiService.</summary>
    public class SterownikiContainer
    {
        public bool Load { get; set; }
        public DefinicjaSterownika Sterownik { get; set; }
        public string fileID { get; set; }
        public string file2ID { get; set; }
        public List<RequestedFile> requestedFiles { get; set; } = new List<RequestedFile>();
        public List<DaneSterownika> DaneSterownika { get; set; } = new List<DaneSterownika>();
        public List<TypSterownika> TypyFull { get; set; } = new List<TypSterownika>();
        public TypSterownika Typ { get; set; } = new TypSterownika();
        public ApiService.TokenInfo tokenInfo { get; set; } = new ApiService.TokenInfo();
    }
}
