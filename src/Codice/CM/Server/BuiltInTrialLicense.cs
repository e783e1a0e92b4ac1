/*
 * Provides two built-in license blobs, kept as base64 string constants, and decodes one whenever
 * it is requested.
 */
using System;

namespace Codice.CM.Server
{
    /// <summary>
    /// Each getter decodes its constant again, so every call returns a new array the caller may
    /// change without affecting later calls.
    /// </summary>
    public static class BuiltInTrialLicense
    {
        /// <summary>
        /// The base64 text is split over several concatenated literals that together form one
        /// constant string.
        /// </summary>
        private const string Enterprise =
            "sGXSBFu1ZGnX7q8qENO8pYHm8GPSupkmZoiruZG/Kh/q5MJ9Whsx"
            + "dAXZ1rkpAMOK7Zt4pb0+9ijWXbiiEIkaJIgyaxUSRI6+qisIgeUj"
            + "9/0ha1fqCMMYNUXDzU/8FWQI+9q7WnJnhOXleEG8ridOy2KvjSW7"
            + "f9J6Lr0MZ56Nj93giPPyFzFmtnUVGaEPDdCalGkHyrc7QLOWAK3P"
            + "ioHDjr5XTJLEENPcX7wkmaoJ7ALKCXhtHgTe4bY27w7ZnKolstjf"
            + "YOWTGn0dswEoIBQE45Ck8D0FVIAMJQOG27VADSav6n9ZvE4VHIr4"
            + "MRlBnsdfpq9iLZtflLg7ZH4BSgGwrLlyDOAN1GHK765LCypNGYyq"
            + "c33KU1x0LKxeFNZbi3oLyrEPTdnDYOyrjRVHIOp/Mj5/NHV4hGqs"
            + "5kh7aMw25vLg+AwejkiRNH6hT8Nuj6BMxy1wEhJPa4rbLQiSP/ap"
            + "QAbygyv4NXjbUeLTAxgEbqbQDDDjbxX6jSl/7HF+uzDQTfuupLEM"
            + "nJz73PDAnw1T1ZXDuKis2tb7WF95l6s3O+QMM9ud3Xd2uSQ/YECo"
            + "hJGmV/WJNeMcld0NDpaaS5uX4WLjjm05IQI039mbW3lEEPH5AF7p"
            + "d8qIcgtT96E787krhvejNMTZllLM9K2lxnBGdP9R70+gI6Vza60G"
            + "MEubXzhmh86xfMTWV7trcfOmmFLpHf0pe9ziDIEJ3Gk4WHiE/lf3"
            + "SzdsdZwiansV3HcLdgtknwa2f1TzO6WHjd7L3We5IiORCBC0EScI"
            + "2ywBulgQ7/bpv2v9KTpG0556zS3HaxxycldJNWZu0UKKUdH4Ht1O"
            + "gYThFQMMd7Qg3YgN1h9fdTokmQWw0CEG4AeFHE60f7E=";

        private const string Team =
            "YrfVtyEhpK2dpcmfXm9pWWFO1NG8SFtWerT3VMOnqUSjw+yboff3"
            + "eQXZ1rkpAMOK7Zt4pb0+9ijWXbiiEIkaJIgyaxUSRI6+qisIgeUj"
            + "9/0ha1fqCMMYNUXDzU/8FWQI+9q7WnJnhOXleEG8ridOy2KvjSW7"
            + "f9J6Lr0MZ56Nj93giPPyFzFmtnUVGaEPDdCalGkHyrc7QLOWAK3P"
            + "ioHDjr5XTJLEENPcX7wkmaoJ7ALKCXhtHgTe4bY27w7ZnKolstjf"
            + "YOWTGn0dswEoIBQE45Ck8D0FVIAMJQOG27VADSav6n9ZvE4VHIr4"
            + "MRlBnsdfpq9iLZtflLg7ZH4BSgGwrOnmKpAfR6W4JfFHJO7o+yXA"
            + "RXk7f8x3rO/b4pgOKtXAJ4bL1ytN5O6b+b9cMz7lJDdHybGtbLcO"
            + "Wp165F2A1poBVUy3p+pg6kayIPcWsIv8+gUogbz1b8opkHh8XxGy"
            + "sW85te4wsEFvpLxMFfnng/7uy9/m1cv6/xTHBafzKU3pzOaymKmf"
            + "qzyw0N5EMw8cfzxqMPVbhy3RX1S2BP+nw6yRYtaqrsV2t/IPjHD0"
            + "RrnMKFsGtVzVLfSQKmEcYiRlUJtaw0Sn1YS6DA3GFF0a0dLx24/X"
            + "g8ZKPvg6cZM6wYaITY/KDPBoVRSmNbYLyThtMp2q4lrbttgWF1v4"
            + "QV7m157+zUMTCOfg0iF3VLYPas0ZyGoQdKIOuLrLW9CRn8KjPW0h"
            + "IPFZCkZ8v5AkQe8trYTgdNt0TvTQaTIXJq/OHNfxMRf+Z+ZGPqnd"
            + "K26hVxHZkK/6k90q/k8R4IzrqCqHF0lRBn82SlBDfk189qulcaPj"
            + "hgmg0gwvSGOwFoiNWsZSbuIJD4UlayGrpmSGVlFI7nI=";

        public static byte[] GetEnterpriseLicenseData()
        {
            // FromBase64String throws FormatException on malformed text, so a damaged constant
            // fails at this call rather than later.
            return Convert.FromBase64String(Enterprise);
        }

        public static byte[] GetTeamLicenseData()
        {
            return Convert.FromBase64String(Team);
        }
    }
}
