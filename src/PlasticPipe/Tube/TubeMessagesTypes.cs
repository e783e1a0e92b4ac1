/*
 * Byte codes for tube messages, numbered from one. Apart from the data-connection steps 3 to 6,
 * each request is followed by its response code, as CREATE_TUBE 9 is followed by CREATE_TUBE_RESP
 * 10.
 */
namespace PlasticPipe.Tube
{
    public enum TubeMessagesTypes : byte
    {
        CREATE_CONTROL_CONN = 1,
        CREATE_CONTROL_CONN_RESP = 2,
        CREATE_DATA_CONN = 3,
        CLIENT_CREATE_DATA_CONN = 4,
        CREATE_DATA_CONN_ACK = 5,
        CREATE_DATA_CONN_RESP = 6,
        OPEN_TUBE_SESSION = 7,
        OPEN_TUBE_SESSION_RESP = 8,
        CREATE_TUBE = 9,
        CREATE_TUBE_RESP = 10,
        DELETE_TUBE = 11,
        DELETE_TUBE_RESP = 12,
        USER_TUBES = 13,
        USER_TUBES_RESPONSE = 14,
        SHARED_WITH_USER_TUBES = 15,
        SHARED_WITH_USER_TUBES_RESPONSE = 16
    }
}
